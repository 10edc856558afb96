/*
 * Writes and reads operation-log rows in two log tables, and fetches receiver and shop credential
 * data for batches of retail orders, each batch filtered by platform id. Most methods get their
 * own Database from DatabaseService, build SQL text in a StringBuilder, bind values as named
 * parameters and, on failure, write the exception to Log.Instance. The order lookups share one
 * pattern: copy the caller's DataTable of ids into a staging table with
 * DatabaseService.DataTableToSqlTmpTable, add a clustered index on the id column with
 * CreateClusteredIndex, then select the rows whose id EXISTS in that table, all on one open
 * connection and optionally one transaction. The log inserts return the new LogID, which callers
 * then pass to the update and read methods.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Dal.JDSafe
{
    /// <summary>
    /// Stateless data-access class: it holds no fields, so every call opens or receives its own
    /// database objects and instances can be shared freely.
    /// </summary>
    public class KS2_JDSafe
    {
        #region 延签日志

        /// <summary>
        /// Delegate whose signature matches SaveJDSafeLog, so that method can be started
        /// asynchronously through BeginInvoke.
        /// </summary>
        private delegate int InsertJDSafeLogAsync(string className, string ksCustomer_ID, string user_id, string user_ip, string operationContent, DateTime operationTime, string order_ids, string ksServerUrl, string operationSql, string MacAddress);

        /// <summary>
        /// Starts SaveJDSafeLog on a thread-pool thread and returns 1 at once, before the row is
        /// written. The caller never learns the new LogID or whether the insert failed; a failure
        /// only shows up in the log that SaveJDSafeLog writes.
        /// </summary>
        public int InsertJDSafeLog(string className, string ksCustomer_ID, string user_id, string user_ip, string operationContent, DateTime operationTime, string order_ids, string ksServerUrl, string operationSql, string MacAddress)
        {
            InsertJDSafeLogAsync insertAsync = new InsertJDSafeLogAsync(SaveJDSafeLog);
            // The callback and state arguments are null and the returned IAsyncResult is
            // discarded, so nothing waits for or observes completion of the insert.
            insertAsync.BeginInvoke(className, ksCustomer_ID, user_id, user_ip, operationContent, operationTime, order_ids, ksServerUrl, operationSql, MacAddress, null, null);
            return 1;
        }

        /// <summary>
        /// Synchronous insert into KS2_JDSafeLogForJos. It returns the new LogID, or -1 after
        /// logging any exception, so callers must test for -1 rather than catch.
        /// </summary>
        public int SaveJDSafeLog(string className, string ksCustomer_ID, string user_id, string user_ip, string operationContent, DateTime operationTime, string order_ids, string ksServerUrl, string operationSql, string MacAddress)
        {
            Database database = DatabaseService.NewDatabase();
            // The builder is declared outside the try block so the catch block can log whatever
            // SQL text was built before the failure.
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO KS2_JDSafeLogForJos(ClassName");
                sbSql.AppendLine("                        , KSCustomer_ID");
                sbSql.AppendLine("                        , User_ID");
                sbSql.AppendLine("                        , User_IP");
                sbSql.AppendLine("                        , OperationContent");
                sbSql.AppendLine("                        , OperationTime");
                sbSql.AppendLine("                        , Order_IDs");
                sbSql.AppendLine("                        , KSServerUrl");
                sbSql.AppendLine("                        , OperationSql");
                sbSql.AppendLine("                        , MacAddress");
                sbSql.AppendLine("                       )");
                sbSql.AppendLine("VALUES(@ClassName");
                sbSql.AppendLine("     , @KSCustomer_ID");
                sbSql.AppendLine("     , @user_id");
                sbSql.AppendLine("     , @user_ip");
                sbSql.AppendLine("     , @OperationContent");
                sbSql.AppendLine("     , @OperationTime");
                sbSql.AppendLine("     , @order_ids");
                sbSql.AppendLine("     , @ksServerUrl");
                sbSql.AppendLine("     , @operationSql");
                sbSql.AppendLine("     , @MacAddress");
                sbSql.AppendLine("      )");
                // Runs in the same batch as the INSERT, so @@IDENTITY holds the identity value
                // that the insert just generated and copies it into the output parameter.
                sbSql.AppendLine("SET @LogID = @@IDENTITY");
                using (DbCommand dbCmd = database.GetSqlStringCommand(sbSql.ToString()))
                {
                    // Output parameter that receives the identity. Its name matches @LogID in the
                    // SQL text, and it is read back after execution.
                    database.AddOutParameter(dbCmd, "LogID", DbType.Int32, 4);
                    database.AddInParameter(dbCmd, "ClassName", DbType.AnsiString, className);
                    database.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    database.AddInParameter(dbCmd, "user_id", DbType.AnsiString, user_id);
                    database.AddInParameter(dbCmd, "user_ip", DbType.AnsiString, user_ip);
                    database.AddInParameter(dbCmd, "OperationContent", DbType.AnsiString, operationContent);                 
                    database.AddInParameter(dbCmd, "OperationTime", DbType.DateTime, operationTime);
                    database.AddInParameter(dbCmd, "order_ids", DbType.AnsiString, order_ids);
                    database.AddInParameter(dbCmd, "ksServerUrl", DbType.AnsiString, ksServerUrl);
                    database.AddInParameter(dbCmd, "operationSql", DbType.AnsiString, operationSql);
                    database.AddInParameter(dbCmd, "MacAddress", DbType.AnsiString, MacAddress);
                    database.ExecuteNonQuery(dbCmd);
                    // The output value is read only after ExecuteNonQuery has finished;
                    // ConvertService turns the provider value into an int.
                    return ConvertService.ConvertToInt(database.GetParameterValue(dbCmd, "LogID"));
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, and control falls through to return
                // -1.
                Log.Instance.SaveLog("KS2_JDSafe.InsertJDSafeLog", ex, sbSql.ToString());
            }
            return -1;
        }

        /// <summary>
        /// Same insert into KS2_JDSafeLogForJos, but synchronous and strict. It returns the
        /// affected-row count from ExecuteNonQuery, hands the new identity back through logID, and
        /// rethrows every failure after logging it.
        /// </summary>
        public int InsertJDSafeLog(string className, string ksCustomer_ID, string user_id, string user_ip, string operationContent, DateTime operationTime, string order_ids, string ksServerUrl, string operationSql, string MacAddress, out int logID)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO KS2_JDSafeLogForJos(ClassName");
                sbSql.AppendLine("                        , KSCustomer_ID");
                sbSql.AppendLine("                        , User_ID");
                sbSql.AppendLine("                        , User_IP");
                sbSql.AppendLine("                        , OperationContent");
                sbSql.AppendLine("                        , OperationTime");
                sbSql.AppendLine("                        , Order_IDs");
                sbSql.AppendLine("                        , KSServerUrl");
                sbSql.AppendLine("                        , OperationSql");
                sbSql.AppendLine("                        , MacAddress");
                sbSql.AppendLine("                       )");
                sbSql.AppendLine("VALUES(@ClassName");
                sbSql.AppendLine("     , @KSCustomer_ID");
                sbSql.AppendLine("     , @user_id");
                sbSql.AppendLine("     , @user_ip");
                sbSql.AppendLine("     , @OperationContent");
                sbSql.AppendLine("     , @OperationTime");
                sbSql.AppendLine("     , @order_ids");
                sbSql.AppendLine("     , @ksServerUrl");
                sbSql.AppendLine("     , @operationSql");
                sbSql.AppendLine("     , @MacAddress");
                sbSql.AppendLine("      )");
                sbSql.AppendLine("SET @LogID = @@IDENTITY");
                using (DbCommand dbCmd = database.GetSqlStringCommand(sbSql.ToString()))
                {
                    database.AddOutParameter(dbCmd, "LogID", DbType.Int32, 4);
                    database.AddInParameter(dbCmd, "ClassName", DbType.AnsiString, className);
                    database.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    database.AddInParameter(dbCmd, "user_id", DbType.AnsiString, user_id);
                    database.AddInParameter(dbCmd, "user_ip", DbType.AnsiString, user_ip);
                    database.AddInParameter(dbCmd, "OperationContent", DbType.AnsiString, operationContent);
                    database.AddInParameter(dbCmd, "OperationTime", DbType.DateTime, operationTime);
                    database.AddInParameter(dbCmd, "order_ids", DbType.AnsiString, order_ids);
                    database.AddInParameter(dbCmd, "ksServerUrl", DbType.AnsiString, ksServerUrl);
                    database.AddInParameter(dbCmd, "operationSql", DbType.AnsiString, operationSql);
                    database.AddInParameter(dbCmd, "MacAddress", DbType.AnsiString, MacAddress);
                    // Row count of the batch, normally 1 for a single-row insert; it is returned
                    // as is, while the identity travels out separately.
                    int value = database.ExecuteNonQuery(dbCmd);
                    logID = ConvertService.ConvertToInt(database.GetParameterValue(dbCmd, "LogID"));
                    return value;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_JDSafe.InsertJDSafeLog", ex, sbSql.ToString());
                // The bare throw rethrows the original exception, so the caller must handle the
                // failure; logID is left unassigned on this path.
                throw;
            }
        }

        /// <summary>
        /// Inserts into the other table, KS2_JDSafeLog, which has Account, ClientIp, ReqjosUrl,
        /// TouchNumber and TouchFiles columns. The logID it returns is an identity of
        /// KS2_JDSafeLog, whereas the update and read methods below address KS2_JDSafeLogForJos by
        /// LogID.
        /// </summary>
        public int InsertJDSafeLog(string className, string ksCustomer_ID, string account,
            string clientIp, string operationContent, DateTime operationTime, string reqjosUrl,
            string touchNumber, string touchFiles, out int logID)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                sbSql.AppendLine("INSERT INTO KS2_JDSafeLog(ClassName");
                sbSql.AppendLine("                        , KSCustomer_ID");
                sbSql.AppendLine("                        , Account");
                sbSql.AppendLine("                        , ClientIp");
                sbSql.AppendLine("                        , OperationContent");
                sbSql.AppendLine("                        , OperationTime");
                sbSql.AppendLine("                        , ReqjosUrl");
                sbSql.AppendLine("                        , TouchNumber");
                sbSql.AppendLine("                        , TouchFiles");
                sbSql.AppendLine("                       )");
                sbSql.AppendLine("VALUES(@ClassName");
                sbSql.AppendLine("     , @KSCustomer_ID");
                sbSql.AppendLine("     , @Account");
                sbSql.AppendLine("     , @ClientIp");
                sbSql.AppendLine("     , @OperationContent");
                sbSql.AppendLine("     , @OperationTime");
                sbSql.AppendLine("     , @ReqjosUrl");
                sbSql.AppendLine("     , @TouchNumber");
                sbSql.AppendLine("     , @TouchFiles");
                sbSql.AppendLine("      )");
                sbSql.AppendLine("SET @LogID = @@IDENTITY");
                using (DbCommand dbCmd = database.GetSqlStringCommand(sbSql.ToString()))
                {
                    database.AddOutParameter(dbCmd, "LogID", DbType.Int32, 4);
                    database.AddInParameter(dbCmd, "ClassName", DbType.AnsiString, className);
                    database.AddInParameter(dbCmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                    database.AddInParameter(dbCmd, "Account", DbType.AnsiString, account);
                    database.AddInParameter(dbCmd, "ClientIp", DbType.AnsiString, clientIp);
                    database.AddInParameter(dbCmd, "OperationContent", DbType.AnsiString, operationContent);
                    database.AddInParameter(dbCmd, "OperationTime", DbType.DateTime, operationTime);
                    // Parameters are added in a different order from the placeholders in the text;
                    // binding goes by name, so only the names have to match.
                    database.AddInParameter(dbCmd, "TouchNumber", DbType.AnsiString, touchNumber);
                    database.AddInParameter(dbCmd, "TouchFiles", DbType.AnsiString, touchFiles);
                    database.AddInParameter(dbCmd, "ReqjosUrl", DbType.AnsiString, reqjosUrl);
                    int value = database.ExecuteNonQuery(dbCmd);
                    logID = ConvertService.ConvertToInt(database.GetParameterValue(dbCmd, "LogID"));
                    return value;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_JDSafe.InsertJDSafeLog", ex, sbSql.ToString());
                throw;
            }
        }

        /// <summary>
        /// Marks one KS2_JDSafeLogForJos row with its upload flag and time and stamps UpdatedTime
        /// with the database server's clock (GETDATE), not the caller's. It returns the
        /// affected-row count, which is 0 without any error when no row has that LogID.
        /// </summary>
        public int UpdateJDSafeLog(int logID, bool isUpload, DateTime uploadTime)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                sbSql.AppendLine("UPDATE KS2_JDSafeLogForJos");
                sbSql.AppendLine("   SET IsUpload = @IsUpload");
                sbSql.AppendLine("     , UploadTime = @UploadTime");
                sbSql.AppendLine("     , UpdatedTime = GETDATE()");
                sbSql.AppendLine(" WHERE LogID = @LogID");
                using (DbCommand dbCmd = database.GetSqlStringCommand(sbSql.ToString()))
                {
                    database.AddInParameter(dbCmd, "IsUpload", DbType.Boolean, isUpload);
                    database.AddInParameter(dbCmd, "UploadTime", DbType.DateTime, uploadTime);
                    database.AddInParameter(dbCmd, "LogID", DbType.Int32, logID);
                    return database.ExecuteNonQuery(dbCmd);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_JDSafe.UpdateJDSafeLog", ex, sbSql.ToString());
                throw;
            }
        }

        /// <summary>
        /// Stores the JSON text for one log row in SendJson and returns the affected-row count (0
        /// if the LogID does not exist). Unlike UpdateJDSafeLog, it leaves UpdatedTime unchanged.
        /// </summary>
        public int UpdateJDSafeLogSendJson(int logID, string json)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                sbSql.AppendLine("UPDATE KS2_JDSafeLogForJos");
                sbSql.AppendLine("   SET SendJson = @SendJson");                
                sbSql.AppendLine(" WHERE LogID = @LogID");
                using (DbCommand dbCmd = database.GetSqlStringCommand(sbSql.ToString()))
                {
                    // The JSON is bound as AnsiString, so it is sent as a non-Unicode string.
                    database.AddInParameter(dbCmd, "SendJson", DbType.AnsiString, json);
                    database.AddInParameter(dbCmd, "LogID", DbType.Int32, logID);
                    return database.ExecuteNonQuery(dbCmd);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the UpdateJDSafeLog label, so log entries from the two
                // update methods look alike.
                Log.Instance.SaveLog("KS2_JDSafe.UpdateJDSafeLog", ex, sbSql.ToString());
                throw;
            }
        }


        /// <summary>
        /// Reads a single KS2_JDSafeLogForJos row by LogID. It returns an empty table that still
        /// has the columns defined when no row matches, or a one-row table otherwise.
        /// </summary>
        public DataTable GetFirstRowJDSafeLog(int logID)
        {
            Database database = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                sbSql.Length = 0;
                sbSql.AppendLine("SELECT TOP(1)");
                sbSql.AppendLine("       A.LogID");
                sbSql.AppendLine("     , A.ClassName");
                sbSql.AppendLine("     , A.KSCustomer_ID");
                sbSql.AppendLine("     , A.Account");
                sbSql.AppendLine("     , A.ClientIp");
                sbSql.AppendLine("     , A.OperationContent");
                sbSql.AppendLine("     , A.OperationTime");
                sbSql.AppendLine("     , A.ReqjosUrl");
                sbSql.AppendLine("     , A.TouchNumber");
                sbSql.AppendLine("     , A.TouchFiles");
                sbSql.AppendLine("     , A.IsUpload");
                sbSql.AppendLine("     , A.UploadTime");
                sbSql.AppendLine("     , A.CreatedTime");
                sbSql.AppendLine("     , A.UpdatedTime");
                sbSql.AppendLine("  FROM KS2_JDSafeLogForJos A");                
                sbSql.AppendLine(" WHERE A.LogID = @LogID");
                // LogID is fixed by the WHERE clause, so the TOP(1) and this ordering select at
                // most the one matching row.
                sbSql.AppendLine(" ORDER BY A.LogID DESC");
                using (DbCommand dbCmd = database.GetSqlStringCommand(sbSql.ToString()))
                {
                    database.AddInParameter(dbCmd, "LogID", DbType.Int32, logID);
                    // Copy detaches the table from the DataSet that ExecuteDataSet created, so the
                    // caller gets a standalone table.
                    return database.ExecuteDataSet(dbCmd).Tables[0].Copy();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_JDSafe.GetFirstRowJDSafeLog", ex, sbSql.ToString());
                throw;
            }
        }
        #endregion


        /// <summary>
        /// Convenience entry point: it opens a fresh connection, runs the full lookup with no
        /// transaction, and disposes the connection once the DataTable has been returned.
        /// </summary>
        public DataTable GetOrderEncryptInfoPDD(DataTable dtOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetOrderEncryptInfoPDD(dtOrderID, db, conn, null);
            }
        }

        /// <summary>
        /// Convenience entry point for GetOrderEncryptInfo: it opens its own connection, passes a
        /// null transaction, and closes the connection when the lookup returns.
        /// </summary>
        public DataTable GetOrderEncryptInfo(DataTable dtOrderID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetOrderEncryptInfo(dtOrderID, db, conn, null);
            }
        }
        
        /// <summary>
        /// 获取拼多多订单加密信息
        /// </summary>
        /// <param name="dtOrderID"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <returns></returns>
        public DataTable GetOrderEncryptInfoPDD(DataTable dtOrderID, Database db, DbConnection conn, DbTransaction tran)
        {
            // dtOrderID must contain a RetailOrderID column, because the clustered index is built
            // on that column of the staged copy. Unlike GetOrderEncryptInfo, this method stages
            // the caller's table as given, without removing duplicates.
            try
            {
                StringBuilder sbSql = new StringBuilder();
                // Copies the id table to the database and returns the name of the staging table it
                // created, which is later spliced into the SQL text inside brackets.
                string rdTmp = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, dtOrderID);
                CreateClusteredIndex(db, conn, tran, sbSql, rdTmp, "RetailOrderID");
                // CreateClusteredIndex reused the builder for its own statement, so it is cleared
                // here before the SELECT is built.
                sbSql.Clear();
                sbSql.AppendLine(" SELECT A.RetailOrderID,B.PlatformID,B.KSCustomer_ID,B.AppKey,B.AppSecret,B.SessionKey,A.RetailOrderID,DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.ReceiverMobile,A.ReceiverPhone,A.ReceiverAddress,A.ReceiverName,A.ReceiverNameEncrypt,A.ReceiverMobileEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                sbSql.AppendLine(" ,A.ReceiverNameStringIndex,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.OldEOrderID, ISNULL(A.IsManual, 0) IsManual");
                //添加拼多多接口URL
                sbSql.AppendLine(" ,(SELECT TOP 1 A.[Data] FROM Options A WHERE 1=1 AND A.[Name]='KS2_PDDNewServiceUrl') KS2_PDDNewServiceUrl");
                sbSql.AppendLine(" FROM KS2_RetailOrder A WITH (NOLOCK)");
                sbSql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                sbSql.AppendLine(" WHERE 1=1");
                // EXISTS returns each order at most once, even if the staging table holds repeated
                // ids. For example, staged ids A, A, B give one row for A and one for B, as long
                // as both orders match the join and platform filter.
                sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + rdTmp + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");
                sbSql.AppendLine(" AND B.PlatformID=29");

                using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    // The command is bound to the caller's connection, the same one used to create
                    // the staging table and its index.
                    dbCmd.Connection = conn;
                    // A transaction is attached only when one was supplied; with a null tran the
                    // command runs outside any transaction.
                    if (tran != null)
                    {
                        dbCmd.Transaction = tran;
                    }
                    if (tran != null)
                    {
                        return db.ExecuteDataSet(dbCmd, tran).Tables[0];
                    }
                    return db.ExecuteDataSet(dbCmd).Tables[0];
                }
            }
            catch (Exception ex)
            {
                // The exception is logged without the SQL text, then rethrown to the caller.
                Log.Instance.SaveLog("JDSafe(GetOrderEncryptInfo)", ex);
                throw ex;
            }
        }
        
        /// <summary>
        /// 获取订单加密信息
        /// </summary>
        /// <param name="dtOrderID"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <returns></returns>
        public DataTable GetOrderEncryptInfo(DataTable dtOrderID, Database db, DbConnection conn, DbTransaction tran)
        {
            // Lookup for platform ids 2 and 43. Besides the receiver fields, it also returns the
            // per-customer option KS2_JDAlwaysDecryptMobile, the split flag, OrderType,
            // OldEOrderID, OAID and ReceiverAddressStringIndex.
            try
            {
                StringBuilder sbSql = new StringBuilder();
                // DefaultView.ToTable with distinct set to true keeps only the RetailOrderID
                // column and drops repeated values. For example, ids A, A, B become a two-row
                // table A, B; any other columns of dtOrderID are not staged.
                DataTable dtTmp = dtOrderID.DefaultView.ToTable(true, new string[] { "RetailOrderID" });
                string rdTmp = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, dtTmp);
                CreateClusteredIndex(db, conn, tran, sbSql, rdTmp, "RetailOrderID");
                sbSql.Clear();
                // ISNULL picks the SessionKey from the linked ThirdPlatformManagement row when
                // that key is non-null, and otherwise falls back to the customer's own SessionKey.
                sbSql.AppendLine(" SELECT A.RetailOrderID,B.PlatformID,B.KSCustomer_ID,B.AppKey,B.AppSecret,ISNULL(C.SessionKey,B.SessionKey) SessionKey,B.SellerNo,A.RetailOrderID,DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.ReceiverMobile,A.ReceiverPhone,A.ReceiverAddress,A.ReceiverName,A.ReceiverNameEncrypt,A.ReceiverMobileEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                sbSql.AppendLine(" ,A.ReceiverNameStringIndex,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.ReceiverAddressStringIndex");
                sbSql.AppendLine(" ,(SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID=B.KSCustomer_ID AND CA.[Key]='KS2_JDAlwaysDecryptMobile') KS2_JDAlwaysDecryptMobile");
                // ISNULL turns NULL into an empty string, so both NULL and an empty
                // SplitRetailOrderID give IsSplit 0; any other value, for example one holding
                // another order id, gives 1.
                sbSql.AppendLine(",CASE WHEN ISNULL(A.SplitRetailOrderID,'')<>'' THEN 1 ELSE 0 END  IsSplit");
                sbSql.AppendLine(",A.OrderType,A.OldEOrderID, a.OAID, ISNULL(A.IsManual, 0) IsManual");                
                sbSql.AppendLine(" FROM KS2_RetailOrder A WITH (NOLOCK)");
                sbSql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                // LEFT JOIN keeps orders whose customer has no ThirdPlatformManagement link; their
                // SessionKey then comes only from KS2_Customer.
                sbSql.AppendLine(" LEFT JOIN ThirdPlatformManagement C ON B.ThirdPlatformManagementAutoID=C.AutoID");
                sbSql.AppendLine(" WHERE 1=1");
                sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + rdTmp + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");
                sbSql.AppendLine(" AND B.PlatformID in (2,43)");
                
                using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    dbCmd.Connection = conn;
                    if (tran != null)
                    {
                        dbCmd.Transaction = tran;
                    }
                    if (tran != null)
                    {
                        return db.ExecuteDataSet(dbCmd, tran).Tables[0];
                    }
                    return db.ExecuteDataSet(dbCmd).Tables[0];
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so the caller's transaction, if any, is
                // left for the caller to roll back.
                Log.Instance.SaveLog("JDSafe(GetOrderEncryptInfo)", ex);
                throw ex;
            }
        }
                
        /// <summary>
        /// 获取京东延签SessionKey
        /// </summary>
        /// <param name="dtOrderID"></param>
        /// <returns></returns>
        public DataTable GetKsCustomerSessionKey(DataTable dtOrderID)
        {
            // Returns the platform credentials of each customer listed in dtOrderID, which must
            // have a KSCustomer_ID column. Only customers with PlatformID 2 are returned.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // Uses the DataTableToSqlTmpTable overload without a transaction, matching the
                    // connection-only CreateClusteredIndex overload used next.
                    string rdTmp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOrderID);
                    // Produces an index named IX_KSCustomer_ID on the staging table's
                    // KSCustomer_ID column.
                    CreateClusteredIndex(db, conn, sbSql, rdTmp, "KSCustomer_ID");
                    sbSql.Clear();
                    sbSql.AppendLine(" SELECT A.PlatformID,A.KSCustomer_ID,A.AppKey,A.AppSecret,A.SessionKey");
                    sbSql.AppendLine(" FROM KS2_Customer A");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + rdTmp + "] CA WHERE CA.KSCustomer_ID=A.KSCustomer_ID)");
                    sbSql.AppendLine(" AND A.PlatformID=2");
                    using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        dbCmd.Connection = conn;
                        // The DataTable is fully filled before the using block disposes the
                        // connection, so the returned rows stay usable.
                        return db.ExecuteDataSet(dbCmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the GetOrderEncryptInfo label, not under this method's
                // name.
                Log.Instance.SaveLog("JDSafe(GetOrderEncryptInfo)", ex);
                throw ex;
            }
        }
        
        /// <summary>
        /// Builds the index statement in the caller's builder, clearing it first, so the caller
        /// must rebuild or clear its text afterwards. The command runs straight on conn, which must
        /// already be open; trans may be null. For example, table "#t1" and column "RetailOrderID"
        /// give CREATE CLUSTERED INDEX IX_RetailOrderID ON [#t1](RetailOrderID).
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string columnName)
        {
            sb.Length = 0;            
            // The table name is bracketed but the column name is inserted bare, and SQL Server
            // allows only one clustered index per table, so a second call on the same table fails.
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX IX_{1} ON [{0}]({1})", tableName, columnName));
            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                dbCmd.Transaction = trans;
                dbCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Connection-only variant: it derives the index name as "IX_" plus the column name and
        /// delegates to the overload that takes an explicit index name.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            CreateClusteredIndex(db, conn, sb, tableName, "IX_" + columnName, columnName);
        }

        /// <summary>
        /// Creates a clustered index with a caller-chosen name and no transaction. Like the
        /// transactional overload, it overwrites sb and needs an open conn; the index and column
        /// names go into the text unbracketed.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string indexName, string columnName)
        {
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX {1} ON [{0}]({2})", tableName, indexName, columnName));
            using (DbCommand dbCmd = db.GetSqlStringCommand(sb.ToString()))
            {
                dbCmd.Connection = conn;
                dbCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Generic reader. usingPt selects the database from DatabaseService.NewPtDatabase instead
        /// of the default one. A null or empty columnNames becomes "*", and where is appended
        /// verbatim after WHERE 1=1, so it must start with a connective such as AND. For example,
        /// ("KS2_Customer", null, "AND PlatformID=2", false) runs SELECT * FROM [KS2_Customer]
        /// WHERE 1=1 AND PlatformID=2.
        /// </summary>
        public DataSet GetTableData(string tableName, string columnNames, string where, bool usingPt)
        {
            Database db;
            if (usingPt)
                db = DatabaseService.NewPtDatabase();
            else
                db = DatabaseService.NewDatabase();

            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            // Doubling each closing bracket keeps the name inside the brackets it is wrapped in;
            // for example, a]b becomes [a]]b].
            string safeTableName = tableName == null ? null : tableName.Replace("]", "]]");
            StringBuilder cmdText = new StringBuilder();
            cmdText.AppendFormat("SELECT {0} FROM [{1}] WHERE 1=1 {2}", columnNames, safeTableName, where);
            // Runs on a connection that the Database manages itself, without logging or catching
            // errors, so any failure reaches the caller unlogged.
            DataSet data = db.ExecuteDataSet(CommandType.Text, cmdText.ToString());
            // Renames the result table to the requested name (null when tableName was null), so
            // callers can find it in the DataSet by that name.
            data.Tables[0].TableName = tableName;
            return data;
        }

        /// <summary>
        /// 获取唯品会闪电购订单加密信息（小写加密）
        /// </summary>
        /// <param name="dtOrderID"></param>
        /// <returns></returns>
        public DataTable GetOrderEncryptInfoVIPMP(DataTable dtOrderID)
        {
            // Convenience entry point: it opens its own connection and runs the VIPMP lookup
            // without a transaction.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetOrderEncryptInfoVIPMP(dtOrderID, db, conn, null);
            }
        }

        /// <summary>
        /// Lookup for PlatformID 35. It stages the caller's table as given, so dtOrderID needs a
        /// RetailOrderID column. Alongside the receiver fields, it adds three global Options values
        /// (KS2_VIPMarketPlaceAppKey, KS2_VIPMarketPlaceAppSecret and
        /// KS2_VIPMarketPlaceServiceUrl), each fetched by name and repeated on every row.
        /// </summary>
        public DataTable GetOrderEncryptInfoVIPMP(DataTable dtOrderID, Database db, DbConnection conn, DbTransaction tran)
        {
            try
            {
                StringBuilder sbSql = new StringBuilder();
                string rdTmp = DatabaseService.DataTableToSqlTmpTable(db, conn, tran, dtOrderID);
                CreateClusteredIndex(db, conn, tran, sbSql, rdTmp, "RetailOrderID");
                sbSql.Clear();
                sbSql.AppendLine(" SELECT A.RetailOrderID,B.PlatformID,B.KSCustomer_ID,B.AppKey,B.AppSecret,B.SessionKey,A.RetailOrderID,DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.ReceiverMobile,A.ReceiverPhone,A.ReceiverAddress,A.ReceiverName,A.ReceiverNameEncrypt,A.ReceiverMobileEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                sbSql.AppendLine(" ,A.ReceiverNameStringIndex,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.OldEOrderID, ISNULL(A.IsManual, 0) IsManual");
                sbSql.AppendLine(" ,(SELECT TOP 1 A.[Data] FROM Options A WHERE 1=1 AND A.[Name]='KS2_VIPMarketPlaceAppKey') KS2_VIPMarketPlaceAppKey");
                sbSql.AppendLine(" ,(SELECT TOP 1 A.[Data] FROM Options A WHERE 1=1 AND A.[Name]='KS2_VIPMarketPlaceAppSecret') KS2_VIPMarketPlaceAppSecret");
                sbSql.AppendLine(" ,(SELECT TOP 1 A.[Data] FROM Options A WHERE 1=1 AND A.[Name]='KS2_VIPMarketPlaceServiceUrl') KS2_VIPMarketPlaceServiceUrl");
                sbSql.AppendLine(" FROM KS2_RetailOrder A WITH (NOLOCK)");
                sbSql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                sbSql.AppendLine(" WHERE 1=1");
                // EXISTS against the staging table returns each matching order once, even when ids
                // repeat in the caller's table.
                sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + rdTmp + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");
                sbSql.AppendLine(" AND B.PlatformID=35");
                
                using (DbCommand dbCmd = db.GetSqlStringCommand(sbSql.ToString()))
                {
                    dbCmd.Connection = conn;
                    if (tran != null)
                    {
                        dbCmd.Transaction = tran;
                    }
                    // The transaction-aware ExecuteDataSet overload is used only when a
                    // transaction was supplied; otherwise the plain overload runs the command.
                    if (tran != null)
                    {
                        return db.ExecuteDataSet(dbCmd, tran).Tables[0];
                    }
                    return db.ExecuteDataSet(dbCmd).Tables[0];
                }
            }
            catch (Exception ex)
            {
                // Logs under its own label, then rethrows the exception to the caller.
                Log.Instance.SaveLog("JDSafe(GetOrderEncryptInfoVIPMP)", ex);
                throw ex;
            }
        }
    }
}
