/*
 * xUnit tests of KS2_JDSafe against the main and platform databases that DatabaseService opens.
 * The static constructor deletes Kingshop.db and KingshopPt.db once, before any test runs. After
 * that, tests share those files, so each test adds rows under keys that no other test here uses.
 * Helpers write through parameters named @P0, @P1 and read back with a single @P0. Two tests check
 * that failures reach the Log folder, one of them by renaming the log tables away.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Dal.JDSafe;
using Xunit;

namespace Torvoza.Kingshop.Dal.Tests
{
    public class KS2_JDSafeTests
    {
        /// <summary>
        /// A fixed time with no fraction of a second, compared for equality after its round trip
        /// through the database.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 12, 1, 10, 30, 0);
        private readonly KS2_JDSafe jdSafe = new KS2_JDSafe();

        static KS2_JDSafeTests()
        {
            // File.Delete does nothing for a missing file, so a first run needs no files in place.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kingshop.db"));
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KingshopPt.db"));
        }

        private static void Execute(Database db, string sql, params object[] values)
        {
            using (DbCommand dbCmd = db.GetSqlStringCommand(sql))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    db.AddInParameter(dbCmd, "P" + i, values[i] is int ? DbType.Int32 : DbType.AnsiString, values[i]);
                }
                db.ExecuteNonQuery(dbCmd);
            }
        }

        private static DataTable Rows(string sql, object value)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand dbCmd = db.GetSqlStringCommand(sql))
            {
                db.AddInParameter(dbCmd, "P0", value is int ? DbType.Int32 : DbType.AnsiString, value);
                return db.ExecuteDataSet(dbCmd).Tables[0];
            }
        }

        /// <summary>
        /// A one-column string table of ids that keeps their order and any duplicates.
        /// </summary>
        private static DataTable Ids(string column, params string[] ids)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(column, typeof(string));
            foreach (string id in ids)
            {
                dt.Rows.Add(id);
            }
            return dt;
        }

        /// <summary>
        /// A shop and one order of it, whose EOrderID is "E-" and the order's id.
        /// </summary>
        private static void AddShopOrder(string customerID, int platformID, string retailOrderID, object thirdPlatformAutoID = null, string splitRetailOrderID = null)
        {
            // The third-platform id and split id stay null unless given; the JD test uses them to
            // tell plain orders from split ones.
            Database db = DatabaseService.NewDatabase();
            Execute(db, "INSERT INTO KS2_Customer(KSCustomer_ID, PlatformID, AppKey, SessionKey, ThirdPlatformManagementAutoID) VALUES(@P0, @P1, @P2, @P3, @P4)",
                customerID, platformID, "key-" + customerID, "session-" + customerID, thirdPlatformAutoID);
            Execute(db, "INSERT INTO KS2_RetailOrder(RetailOrderID, KSCustomer_ID, EOrderID, ReceiverNameEncrypt, SplitRetailOrderID) VALUES(@P0, @P1, @P2, @P3, @P4)",
                retailOrderID, customerID, "E-" + retailOrderID, "~name~" + retailOrderID, splitRetailOrderID);
        }

        private int SaveLog(string content)
        {
            return jdSafe.SaveJDSafeLog("Tests", "C1", "admin", "127.0.0.1", content, Time, "O1,O2", "http://localhost/", "SELECT 1", "00-11-22-33-44-55");
        }

        /// <summary>
        /// Total bytes of the files in the Log folder, or 0 when the folder is missing; a growing
        /// total is how the tests see that a failure was logged.
        /// </summary>
        private static long LogSize()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Sum(file => new FileInfo(file).Length) : 0;
        }

        [Fact]
        public void InsertJDSafeLog_ReturnsAtOnceAndSavesInTheBackground()
        {
            string content = Guid.NewGuid().ToString();
            Assert.Equal(1, jdSafe.InsertJDSafeLog("Tests", "C1", "admin", "127.0.0.1", content, Time, "O1", "http://localhost/", "SELECT 1", "00-11"));
            // Polls up to 100 times at 100 ms, about ten seconds, and stops as soon as the row
            // appears; the Single assertion then also rules out a double write.
            for (int i = 0; i < 100 && Rows("SELECT * FROM KS2_JDSafeLogForJos WHERE OperationContent = @P0", content).Rows.Count == 0; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Single(Rows("SELECT * FROM KS2_JDSafeLogForJos WHERE OperationContent = @P0", content).Rows);
        }

        [Fact]
        public void SaveJDSafeLog_ReturnsTheNewLogIDOfItsRow()
        {
            // Two saves in a row are expected to get consecutive LogIDs, for example 7 then 8.
            int logID = SaveLog("saved");
            Assert.Equal(logID + 1, SaveLog("saved again"));
            DataRow row = Rows("SELECT * FROM KS2_JDSafeLogForJos WHERE LogID = @P0", logID).Rows[0];
            Assert.Equal(new object[] { "Tests", "C1", "admin", "127.0.0.1", "saved", "O1,O2", "http://localhost/", "SELECT 1", "00-11-22-33-44-55" },
                new[] { "ClassName", "KSCustomer_ID", "User_ID", "User_IP", "OperationContent", "Order_IDs", "KSServerUrl", "OperationSql", "MacAddress" }.Select(column => row[column]));
            Assert.Equal(Time, Convert.ToDateTime(row["OperationTime"]));
            Assert.False(Convert.ToBoolean(row["IsUpload"]));
        }

        [Fact]
        public void InsertJDSafeLog_WithOutLogID_InsertsOneRow()
        {
            int logID;
            Assert.Equal(1, jdSafe.InsertJDSafeLog("Tests", "C1", "admin", "127.0.0.1", "with out", Time, "O1", "http://localhost/", "SELECT 1", "00-11", out logID));
            Assert.Equal("with out", Rows("SELECT * FROM KS2_JDSafeLogForJos WHERE LogID = @P0", logID).Rows[0]["OperationContent"]);
        }

        [Fact]
        public void InsertJDSafeLog_WithAccount_WritesKS2_JDSafeLog()
        {
            int logID;
            // Same argument shape as the previous test, yet the row is expected in KS2_JDSafeLog,
            // with the last three strings read as request URL, touch number and touched files.
            Assert.Equal(1, jdSafe.InsertJDSafeLog("Tests", "C1", "account", "10.0.0.1", "touched", Time, "http://localhost/jos", "3", "a.txt", out logID));
            DataRow row = Rows("SELECT * FROM KS2_JDSafeLog WHERE LogID = @P0", logID).Rows[0];
            Assert.Equal(new object[] { "C1", "account", "10.0.0.1", "touched", "http://localhost/jos", "3", "a.txt" },
                new[] { "KSCustomer_ID", "Account", "ClientIp", "OperationContent", "ReqjosUrl", "TouchNumber", "TouchFiles" }.Select(column => row[column]));
        }

        [Fact]
        public void UpdateJDSafeLog_MarksTheLogUploaded()
        {
            int logID = SaveLog("to upload");
            // Expects 1 back, and IsUpload and UploadTime set from the arguments, while
            // UpdatedTime only has to be filled.
            Assert.Equal(1, jdSafe.UpdateJDSafeLog(logID, true, Time));
            DataRow row = Rows("SELECT * FROM KS2_JDSafeLogForJos WHERE LogID = @P0", logID).Rows[0];
            Assert.True(Convert.ToBoolean(row["IsUpload"]));
            Assert.Equal(Time, Convert.ToDateTime(row["UploadTime"]));
            Assert.NotEqual(DBNull.Value, row["UpdatedTime"]);
        }

        [Fact]
        public void UpdateJDSafeLogSendJson_StoresTheJson()
        {
            int logID = SaveLog("to send");
            Assert.Equal(1, jdSafe.UpdateJDSafeLogSendJson(logID, "{\"a\":1}"));
            Assert.Equal("{\"a\":1}", Rows("SELECT SendJson FROM KS2_JDSafeLogForJos WHERE LogID = @P0", logID).Rows[0][0]);
        }

        [Fact]
        public void GetFirstRowJDSafeLog_ReadsTheLogOfThatID()
        {
            int logID = SaveLog("first row");
            DataTable dt = jdSafe.GetFirstRowJDSafeLog(logID);
            Assert.Equal("first row", dt.Rows.Cast<DataRow>().Single()["OperationContent"]);
            Assert.Equal(logID, Convert.ToInt32(dt.Rows[0]["LogID"]));
            // int.MaxValue stands for an id that no row has, and an empty table, not an exception,
            // is expected.
            Assert.Empty(jdSafe.GetFirstRowJDSafeLog(int.MaxValue).Rows);
        }

        [Fact]
        public void GetOrderEncryptInfo_ReadsTheOrdersOfJDShops()
        {
            Database db = DatabaseService.NewDatabase();
            // The AutoID generated for this row is read back and given to shop JD-B, whose row is
            // then expected to carry this session key instead of its own.
            Execute(db, "INSERT INTO ThirdPlatformManagement(SessionKey) VALUES(@P0)", "third-session");
            // Platforms 2 and 43 are expected to count as JD shops and 29 not, so JO-3 drops out.
            AddShopOrder("JD-A", 2, "JO-1");
            AddShopOrder("JD-B", 43, "JO-2", Rows("SELECT AutoID FROM ThirdPlatformManagement WHERE SessionKey = @P0", "third-session").Rows[0][0], "JO-0");
            AddShopOrder("JD-C", 29, "JO-3");
            // Only JD-A has the always-decrypt option, so JD-B's row is expected to hold DBNull
            // there.
            Execute(db, "INSERT INTO KS2_Options(KSCustomer_ID, [Key], [Data]) VALUES(@P0, @P1, @P2)", "JD-A", "KS2_JDAlwaysDecryptMobile", "1");
            // JO-1 is listed twice, yet one row per order is expected.
            DataTable ids = Ids("RetailOrderID", "JO-1", "JO-2", "JO-3", "JO-1");

            // An empty filter with a sort on RetailOrderID fixes the row order for the array
            // comparisons.
            DataRow[] rows = jdSafe.GetOrderEncryptInfo(ids).Select("", "RetailOrderID");
            Assert.Equal(new[] { "JO-1", "JO-2" }, rows.Select(row => row["RetailOrderID"]));
            Assert.Equal(new[] { "E-JO-1", "E-JO-2" }, rows.Select(row => row["EOrderID"]));
            Assert.Equal(new[] { "~name~JO-1", "~name~JO-2" }, rows.Select(row => row["ReceiverNameEncrypt"]));
            Assert.Equal(new[] { "session-JD-A", "third-session" }, rows.Select(row => row["SessionKey"]));
            Assert.Equal(new object[] { "1", DBNull.Value }, rows.Select(row => row["KS2_JDAlwaysDecryptMobile"]));
            Assert.Equal(new[] { 0, 1 }, rows.Select(row => Convert.ToInt32(row["IsSplit"])));

            // The overload taking a connection and transaction is called twice on one connection
            // and must give the same two rows both times; the transaction is disposed without a
            // commit, so it rolls back.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbTransaction tran = conn.BeginTransaction())
                {
                    Assert.Equal(2, jdSafe.GetOrderEncryptInfo(ids, db, conn, tran).Rows.Count);
                    Assert.Equal(2, jdSafe.GetOrderEncryptInfo(ids, db, conn, tran).Rows.Count);
                }
            }
        }

        [Fact]
        public void GetOrderEncryptInfoPDD_ReadsTheOrdersOfPDDShops()
        {
            // Here only platform 29 is expected to count, the reverse of the JD test.
            AddShopOrder("PDD-A", 29, "PO-1");
            AddShopOrder("PDD-B", 2, "PO-2");
            Execute(DatabaseService.NewDatabase(), "INSERT INTO Options([Name], [Data]) VALUES(@P0, @P1)", "KS2_PDDNewServiceUrl", "http://localhost/pdd");
            DataRow row = jdSafe.GetOrderEncryptInfoPDD(Ids("RetailOrderID", "PO-1", "PO-2")).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "PO-1", "E-PO-1", "session-PDD-A", "http://localhost/pdd" },
                new[] { "RetailOrderID", "EOrderID", "SessionKey", "KS2_PDDNewServiceUrl" }.Select(column => row[column]));
        }

        [Fact]
        public void GetOrderEncryptInfoVIPMP_ReadsTheOrdersOfVIPMarketPlaceShops()
        {
            // Platform 35 is expected to be the VIP marketplace and 29 not; the three options are
            // expected to be joined onto the row.
            AddShopOrder("VIP-A", 35, "VO-1");
            AddShopOrder("VIP-B", 29, "VO-2");
            Database db = DatabaseService.NewDatabase();
            foreach (string name in new[] { "AppKey", "AppSecret", "ServiceUrl" })
            {
                Execute(db, "INSERT INTO Options([Name], [Data]) VALUES(@P0, @P1)", "KS2_VIPMarketPlace" + name, "vip-" + name);
            }
            DataRow row = jdSafe.GetOrderEncryptInfoVIPMP(Ids("RetailOrderID", "VO-1", "VO-2")).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "VO-1", "E-VO-1", "vip-AppKey", "vip-AppSecret", "vip-ServiceUrl" },
                new[] { "RetailOrderID", "EOrderID", "KS2_VIPMarketPlaceAppKey", "KS2_VIPMarketPlaceAppSecret", "KS2_VIPMarketPlaceServiceUrl" }.Select(column => row[column]));
        }

        [Fact]
        public void GetKsCustomerSessionKey_ReadsTheJDShopsAmongTheIDs()
        {
            // Only KEY-A is both listed and on platform 2: KEY-C's platform 43 is expected to be
            // left out here, and KEY-X has no customer row.
            AddShopOrder("KEY-A", 2, "KO-1");
            AddShopOrder("KEY-B", 2, "KO-2");
            AddShopOrder("KEY-C", 43, "KO-3");
            DataTable dt = jdSafe.GetKsCustomerSessionKey(Ids("KSCustomer_ID", "KEY-A", "KEY-C", "KEY-X"));
            Assert.Equal(new[] { "KEY-A|session-KEY-A" }, dt.Rows.Cast<DataRow>().Select(row => row["KSCustomer_ID"] + "|" + row["SessionKey"]));
        }

        [Fact]
        public void GetTableData_ReadsTheMainOrThePlatformDatabase()
        {
            // One option name with different data in each database shows which database the flag
            // picks.
            Execute(DatabaseService.NewDatabase(), "INSERT INTO Options([Name], [Data]) VALUES(@P0, @P1)", "TableData", "main");
            Execute(DatabaseService.NewPtDatabase(), "INSERT INTO Options([Name], [Data]) VALUES(@P0, @P1)", "TableData", "platform");

            // With false, the main database is read; the table is expected to take the table's
            // name and only the listed column, without its brackets.
            DataTable main = jdSafe.GetTableData("Options", "[Data]", "AND [Name] = 'TableData'", false).Tables[0];
            Assert.Equal("Options", main.TableName);
            Assert.Equal(new[] { "Data" }, main.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            Assert.Equal(new object[] { "main" }, main.Rows.Cast<DataRow>().Select(row => row["Data"]));
            // An empty column list is expected to give every column.
            DataTable platform = jdSafe.GetTableData("Options", "", "AND [Name] = 'TableData'", true).Tables[0];
            Assert.Equal(new[] { "Name", "Data" }, platform.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            Assert.Equal(new object[] { "platform" }, platform.Rows.Cast<DataRow>().Select(row => row["Data"]));
        }

        [Fact]
        public void Writers_WhenTheirTableIsMissing_LogAndThrow()
        {
            int logID = SaveLog("before failure");
            Database db = DatabaseService.NewDatabase();
            // Renaming both log tables makes every writer fail at the database; the finally block
            // renames them back so later tests still find them.
            Execute(db, "ALTER TABLE KS2_JDSafeLogForJos RENAME TO Hidden_JDSafeLogForJos");
            Execute(db, "ALTER TABLE KS2_JDSafeLog RENAME TO Hidden_JDSafeLog");
            try
            {
                // SaveJDSafeLog is expected to log the failure and return -1, while the other
                // writers throw.
                long size = LogSize();
                Assert.Equal(-1, SaveLog("failed"));
                Assert.True(LogSize() > size);
                int outID;
                Assert.ThrowsAny<DbException>(() => jdSafe.InsertJDSafeLog("Tests", "C1", "admin", "127.0.0.1", "failed", Time, "O1", "http://localhost/", "", "", out outID));
                Assert.ThrowsAny<DbException>(() => jdSafe.InsertJDSafeLog("Tests", "C1", "account", "10.0.0.1", "failed", Time, "http://localhost/jos", "", "", out outID));
                Assert.ThrowsAny<DbException>(() => jdSafe.UpdateJDSafeLog(logID, true, Time));
                // Measured again just before UpdateJDSafeLogSendJson, so the growth is shown to
                // come from that call alone.
                size = LogSize();
                Assert.ThrowsAny<DbException>(() => jdSafe.UpdateJDSafeLogSendJson(logID, "{}"));
                Assert.True(LogSize() > size);
            }
            finally
            {
                Execute(db, "ALTER TABLE Hidden_JDSafeLogForJos RENAME TO KS2_JDSafeLogForJos");
                Execute(db, "ALTER TABLE Hidden_JDSafeLog RENAME TO KS2_JDSafeLog");
            }
        }

        [Fact]
        public void GetOrderEncryptInfo_WithoutRetailOrderID_LogsAndThrows()
        {
            long size = LogSize();
            // A table whose only column is OrderNo instead of RetailOrderID is expected to fail
            // the read, and the failure is expected to be both logged and rethrown.
            Assert.ThrowsAny<Exception>(() => jdSafe.GetOrderEncryptInfo(Ids("OrderNo", "JO-1")));
            Assert.True(LogSize() > size);
        }
    }
}
