/*
 * Opens Enterprise Library databases for the Kingshop and KingshopPt connection strings, and
 * copies a DataTable into a new local temporary table on a connection the caller already holds.
 * The copy runs one CREATE TABLE and then one parameterised INSERT per row through the private
 * ExecuteNonQuery, all on that connection and transaction. The caller must keep the connection
 * open while it uses the returned name, because a local temp table lasts only as long as its
 * connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    public static class DatabaseService
    {
        /// <summary>
        /// 主库，连接字符串 Kingshop
        /// </summary>
        public static Database NewDatabase()
        {
            return NewDatabase("Kingshop");
        }

        /// <summary>
        /// 平台库，连接字符串 KingshopPt
        /// </summary>
        public static Database NewPtDatabase()
        {
            return NewDatabase("KingshopPt");
        }

        private static Database NewDatabase(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            // A name missing from the config gives null settings, and so a NullReferenceException
            // here.
            return new GenericDatabase(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
        }

        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            return DataTableToSqlTmpTable(db, conn, null, dt);
        }

        /// <summary>
        /// 在该连接上创建本地临时表并写入 dt 的数据，返回临时表名
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction tran, DataTable dt)
        {
            // The N format gives 32 hex digits without dashes, so each call gets a new name that
            // needs no escaping.
            string tableName = "#Tmp" + Guid.NewGuid().ToString("N");
            StringBuilder sbSql = new StringBuilder();
            try
            {
                StringBuilder sbValues = new StringBuilder();
                sbSql.AppendLine("CREATE TABLE [" + tableName + "](");
                foreach (DataColumn column in dt.Columns)
                {
                    string separator = column.Ordinal == 0 ? "" : ", ";
                    // Only int columns become INT; any other type, dates and decimals included,
                    // becomes NVARCHAR(100).
                    sbSql.AppendLine(separator + "[" + column.ColumnName + "] " + (column.DataType == typeof(int) ? "INT" : "NVARCHAR(100)"));
                    // For three columns this builds @P0, @P1, @P2, the names that ExecuteNonQuery
                    // binds by column position.
                    sbValues.Append(separator + "@P" + column.Ordinal);
                }
                sbSql.AppendLine(")");
                ExecuteNonQuery(db, conn, tran, sbSql.ToString(), null);
                // Emptied so that, when a row fails, the catch logs the INSERT text rather than
                // the CREATE.
                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO [" + tableName + "] VALUES(" + sbValues + ")");
                foreach (DataRow row in dt.Rows)
                {
                    ExecuteNonQuery(db, conn, tran, sbSql.ToString(), row);
                }
                return tableName;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DatabaseService.DataTableToSqlTmpTable", ex, sbSql.ToString());
                throw;
            }
        }

        private static void ExecuteNonQuery(Database db, DbConnection conn, DbTransaction tran, string sql, DataRow row)
        {
            using (DbCommand dbCmd = db.GetSqlStringCommand(sql))
            {
                dbCmd.Connection = conn;
                dbCmd.Transaction = tran;
                for (int i = 0; row != null && i < row.ItemArray.Length; i++)
                {
                    db.AddInParameter(dbCmd, "P" + i, row.Table.Columns[i].DataType == typeof(int) ? DbType.Int32 : DbType.String, row[i]);
                }
                dbCmd.ExecuteNonQuery();
            }
        }
    }
}
