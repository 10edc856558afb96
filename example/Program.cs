/*
 * Command-line sample that saves one log row with the argument as its operation content, marks it
 * uploaded, stores a send JSON holding its LogID, then prints each column of the row and reads the
 * JSON back; it exits with 1 on a missing argument or a negative id, and with 0 otherwise.
 */
using System;
using System.Data;
using Torvoza.Kingshop.Dal.JDSafe;

namespace Torvoza.Kingshop.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: mono Example.exe \"operation content\"");
                return 1;
            }
            KS2_JDSafe jdSafe = new KS2_JDSafe();
            int logID = jdSafe.SaveJDSafeLog("Example", "1", "admin", "127.0.0.1", args[0], DateTime.Now, "", "http://localhost/", "", "00-00-00-00-00-00");
            // The tests expect -1 when the row cannot be written.
            if (logID < 0)
            {
                Console.WriteLine("The log was not saved: see the folder Log beside the program.");
                return 1;
            }
            jdSafe.UpdateJDSafeLog(logID, true, DateTime.Now);
            jdSafe.UpdateJDSafeLogSendJson(logID, "{\"LogID\":" + logID + "}");
            DataTable table = jdSafe.GetFirstRowJDSafeLog(logID);
            foreach (DataColumn column in table.Columns)
            {
                Console.WriteLine(column.ColumnName + ": " + table.Rows[0][column]);
            }
            DataTable sent = jdSafe.GetTableData("KS2_JDSafeLogForJos", "SendJson", "AND LogID = " + logID, false).Tables[0];
            Console.WriteLine("SendJson: " + sent.Rows[0]["SendJson"]);
            return 0;
        }
    }
}
