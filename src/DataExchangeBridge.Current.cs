/*
 * Wraps a database provider behind IDataExchangeBridge, choosing SqlProvider, OracleProvider,
 * OleDbProvider or OdbcProvider from the connection type RestoreConnectionInfor reports, and adds
 * static helpers that each run one statement. Each helper opens its own bridge or provider over a
 * new ConnectionManager, so helper calls share no connection, transaction or parameter list.
 * Parameterized helpers set the command type, clear and refill the parameters, call
 * PrepareExecute, execute, then commit before the using block disposes the bridge. The reader
 * helpers leave connection cleanup to the returned reader, and the XML and bulk-copy helpers use
 * SqlProvider directly.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Xml;
using System.Resources;
using System.Data.SqlClient;

namespace DxbClient
{
    /// <summary>
    /// 數據庫交換器
    /// ConnectionManager cmgr = new ConnectionManager();
    /// using(DataExchangeBridge dxb=new DataExchangeBridge())
    /// {
    ///     dxb.GetDxbInstance.CommandTypeSetting = CommandType.Text;
    ///     dxb.GetDxbInstance.QueryParameters.Clear();
    ///     dxb.GetDxbInstance.QueryParameters.Add(new SqlParameter("@recordId", DbType.Int32,12));
    ///     dxb.GetDxbInstance.PrepareExecute();
    ///     dxb.GetDxbInstance.GetSingleDataTable("Select * FROM myTable WHERE RecordID=@recordId");
    ///     dxb.GetDxbInstance.TransactionCommit();
    /// }
    /// </summary>
    public sealed partial class DataExchangeBridge : IDisposable
    {
        /// <summary>
        /// 恢復連接信息
        /// </summary>
        private RestoreConnectionInfor _resInfor;
        /// <summary>
        /// 數據交換器的成員，核心接口
        /// </summary>
        private IDataExchangeBridge _idxb;
        /// <summary>
        /// 用於加載本地語系化字符串的
        /// </summary>
        private ResourceManager _resMgr;

        /// <summary>
        /// 重量級體現 IDataExchangeBridge 類的方法
        /// </summary>
        private void ImplementIDataExchangeBridge()
        {
            // The provider is picked once, from the type RestoreConnectionInfor reports. Other is
            // served by the ODBC provider. Any value outside the listed cases throws
            // InvalidOperationException with a message read from _resMgr, which is why both
            // constructors create _resMgr before calling this method.
            switch (_resInfor.GetDatabaseType)
            {
                case DBConnectionType.SqlServer:
                    // Each provider gets the connection manager held by _resInfor, so the bridge
                    // and its provider describe the same connection.
                    _idxb = new SqlProvider(_resInfor.GetCurrentConnectionManager);
                    break;
                case DBConnectionType.Oracle:
                    _idxb = new OracleProvider(_resInfor.GetCurrentConnectionManager);
                    break;
                case DBConnectionType.OleDb:
                    _idxb = new OleDbProvider(_resInfor.GetCurrentConnectionManager);
                    break;
                case DBConnectionType.Other:
                case DBConnectionType.Odbc:
                    _idxb = new OdbcProvider(_resInfor.GetCurrentConnectionManager);
                    break;
                default:
                    throw new InvalidOperationException(_resMgr.GetString("Exc_ImplementIDataExchangeBridge"));
            }
        }

        /// <summary>
        /// 創建數據交換器的新實例
        /// </summary>
        public DataExchangeBridge()
        {
            _resMgr = new ResourceManager(typeof(CHSDesc));
            // Uses a newly created ConnectionManager rather than one supplied by the caller; every
            // static helper that builds a DataExchangeBridge goes through this constructor.
            _resInfor = new RestoreConnectionInfor(new ConnectionManager());
            ImplementIDataExchangeBridge();
        }

        /// <summary>
        ///  創建數據交換器的新實例
        /// </summary>
        /// <param name="connMgr">數據庫鏈接管理器</param>
        public DataExchangeBridge(ConnectionManager connMgr)
        {
            _resMgr = new ResourceManager(typeof(CHSDesc));
            // Same steps as the default constructor, but the connection type and settings come
            // from the caller's connMgr.
            _resInfor = new RestoreConnectionInfor(connMgr);
            ImplementIDataExchangeBridge();
        }

        /// <summary>
        /// 取得當前數據交換器的實例
        /// </summary>
        public IDataExchangeBridge GetDxbInstance
        {
            get
            {
                // Only the constructors assign _idxb, so this returns the same provider for the
                // bridge's whole life, and settings made through it, such as command type and
                // parameters, carry over between calls.
                return _idxb;
            }
        }

        /// <summary>
        /// 取得數據庫連接的類型
        /// </summary>
        public DBConnectionType GetCurrentDBType
        {
            get
            {
                // Reads the type from this instance's _resInfor, whereas GetCurrentStaticDBType
                // reads it from a new default ConnectionManager.
                return _resInfor.GetDatabaseType;
            }
        }

        /// <summary>
        /// 數據庫連接的管理器
        /// </summary>
        public ConnectionManager GetCurrentConnectionManager
        {
            get
            {
                return _resInfor.GetCurrentConnectionManager;
            }
        }

        /// <summary>
        /// 靜態屬性！創建當前數據庫連接類型的參數實例
        /// </summary>
        public static IDataParameter QueryParameter
        {
            get
            {
                // The type comes from a fresh default ConnectionManager, not from any bridge
                // instance. Unlike ImplementIDataExchangeBridge, an unlisted type does not throw
                // here but falls back to OdbcParameter.
                switch (GetCurrentStaticDBType)
                {
                    case DBConnectionType.SqlServer:
                        return new SqlParameter();
                    case DBConnectionType.Oracle:
                        return new System.Data.OracleClient.OracleParameter();
                    case DBConnectionType.OleDb:
                        return new System.Data.OleDb.OleDbParameter();
                    case DBConnectionType.Other:
                    case DBConnectionType.Odbc:
                    default:
                        return new System.Data.Odbc.OdbcParameter();
                }
            }
        }

        /// <summary>
        /// 靜態屬性！當前數據庫連接類型
        /// </summary>
        public static DBConnectionType GetCurrentStaticDBType
        {
            get
            {
                // Nothing is cached: every read builds a new ConnectionManager and
                // RestoreConnectionInfor, so QueryParameter and SqlServerXmlQuery pay that cost on
                // each call.
                RestoreConnectionInfor restoreEntity = new RestoreConnectionInfor(new ConnectionManager());
                return restoreEntity.GetDatabaseType;
            }
        }

        /// <summary>
        /// 靜態屬性！當前數據庫的連接管理器
        /// </summary>
        public static ConnectionManager GetDefaultConnectionManager
        {
            get
            {
                // Like GetCurrentStaticDBType, each read builds new objects and returns the
                // manager held by a new RestoreConnectionInfor.
                RestoreConnectionInfor restoreEntity = new RestoreConnectionInfor(new ConnectionManager());
                return restoreEntity.GetCurrentConnectionManager;
            }
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句到DataTable
        /// </summary>
        /// <param name="queryStr">SQL語句</param>
        /// <returns>返回有效的DataTable</returns>
        public static DataTable FillDataTable(string queryStr)
        {
            // The table is created here and returned even when nothing was filled; the row count
            // from FillSingleDataTable is discarded.
            DataTable fillDT = new DataTable();
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                dxb.GetDxbInstance.FillSingleDataTable(fillDT, queryStr);
                // Commit runs inside the using block, so Dispose follows it. If the fill throws,
                // the commit is skipped and the exception leaves through the using block, which
                // still disposes the bridge.
                dxb.GetDxbInstance.TransactionCommit();
            }
            return fillDT;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句到DataTable
        /// </summary>
        /// <param name="queryStr">SQL語句</param>
        /// <returns>返回有效的DataTable，若失敗則返回null</returns>
        public static DataTable ExecuteDataTable(string queryStr)
        {
            // Stays null when GetSingleDataTable returns null, so callers must check for null as
            // well as for an empty table.
            DataTable datTab = null;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                datTab = dxb.GetDxbInstance.GetSingleDataTable(queryStr);
                dxb.GetDxbInstance.TransactionCommit();
            }

            return datTab;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句到DataTable
        /// </summary>
        /// <typeparam name="TParameter">參數類型</typeparam>
        /// <param name="queryStr">SQL語句</param>
        /// <param name="commType">SQL行為</param>
        /// <param name="paramList">參數清單</param>
        /// <returns>返回有效的DataTable</returns>
        public static DataTable ExecuteDataTable<TParameter>(string queryStr, CommandType commType, System.Collections.ObjectModel.Collection<TParameter> paramList) where TParameter : IDataParameter
        {
            DataTable datTab = null;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // The command type must be set before the query runs; for example,
                // CommandType.StoredProcedure makes queryStr a procedure name rather than
                // statement text.
                dxb.GetDxbInstance.CommandTypeSetting = commType;
                // The provider keeps its parameters between calls, so the collection is cleared
                // before the caller's items are added. A null paramList throws in the foreach, and
                // the using block then disposes the bridge.
                dxb.GetDxbInstance.QueryParameters.Clear();
                foreach (TParameter item in paramList)
                {
                    dxb.GetDxbInstance.QueryParameters.Add(item);
                }
                dxb.GetDxbInstance.PrepareExecute();
                datTab = dxb.GetDxbInstance.GetSingleDataTable(queryStr);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return datTab;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句到DataSet
        /// </summary>
        /// <param name="sqlStrs">SQL語句數組</param>
        /// <returns>返回DataSet，若失敗則返回null</returns>
        public static DataSet ExecuteDataSet(string[] sqlStrs)
        {
            DataSet datSet = new DataSet();
            // InvariantCulture keeps string comparison and sorting inside the returned set
            // independent of the machine's current culture.
            datSet.Locale = System.Globalization.CultureInfo.InvariantCulture;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // Each statement in sqlStrs fills its own table in datSet.
                dxb.GetDxbInstance.FillDataSet(datSet, sqlStrs);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return datSet;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句
        /// </summary>
        /// <param name="sqlStr">SQL語句</param>
        /// <returns>有效行數</returns>
        public static int ExecuteSql(string sqlStr)
        {
            int lastRows = 0;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // Returns the affected-row count that ExecuteTransactionSql reports; lastRows
                // stays 0 only if that call returns 0.
                lastRows = dxb.GetDxbInstance.ExecuteTransactionSql(sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return lastRows;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句
        /// </summary>
        /// <typeparam name="TParameter">參數類型</typeparam>
        /// <param name="sqlStr">SQL語句</param>
        /// <param name="commType">SQL行為</param>
        /// <param name="paramList">參數清單</param>
        /// <returns>有效行數</returns>
        public static int ExecuteSql<TParameter>(string sqlStr, CommandType commType, System.Collections.ObjectModel.Collection<TParameter> paramList) where TParameter : IDataParameter
        {
            int lastRows = 0;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // Same order as the parameterized ExecuteDataTable: command type, cleared and
                // refilled parameters, PrepareExecute, then execution and commit.
                dxb.GetDxbInstance.CommandTypeSetting = commType;
                dxb.GetDxbInstance.QueryParameters.Clear();
                foreach (TParameter item in paramList)
                {
                    dxb.GetDxbInstance.QueryParameters.Add(item);
                }
                dxb.GetDxbInstance.PrepareExecute();
                lastRows = dxb.GetDxbInstance.ExecuteTransactionSql(sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }

            return lastRows;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句
        /// </summary>
        /// <param name="sqlStr">SQL語句</param>
        /// <returns>第一列數據</returns>
        public static object ExecuteScalar(string sqlStr)
        {
            object obj = null;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // obj stays null if the provider returns null, for example when sqlStr is empty.
                obj = dxb.GetDxbInstance.ExecuteTransactionScalar(sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return obj;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句
        /// </summary>
        /// <typeparam name="TParameter">參數類型</typeparam>
        /// <param name="sqlStr">SQL語句</param>
        /// <param name="commType">SQL行為</param>
        /// <param name="paramList">參數清單</param>
        /// <returns>第一列數據</returns>
        public static object ExecuteScalar<TParameter>(string sqlStr, CommandType commType, System.Collections.ObjectModel.Collection<TParameter> paramList) where TParameter : IDataParameter
        {
            object obj = null;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                dxb.GetDxbInstance.CommandTypeSetting = commType;
                dxb.GetDxbInstance.QueryParameters.Clear();
                foreach (TParameter item in paramList)
                {
                    dxb.GetDxbInstance.QueryParameters.Add(item);
                }
                dxb.GetDxbInstance.PrepareExecute();
                obj = dxb.GetDxbInstance.ExecuteTransactionScalar(sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }

            return obj;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句
        /// </summary>
        /// <param name="sqlStr">SQL語句</param>
        /// <returns>IDataReader接口</returns>
        public static IDataReader ExecuteDataReader(string sqlStr)
        {
            IDataReader dataRead = null;
            // A null or empty statement returns null before any bridge is created, so no
            // connection is opened.
            if (string.IsNullOrEmpty(sqlStr))
                return dataRead;
            // Not wrapped in using: the reader is returned still open, so the bridge must outlive
            // this method. With CommandBehavior.CloseConnection, closing the reader closes the
            // connection, and the caller must close it.
            DataExchangeBridge dxb = new DataExchangeBridge();
            try
            {
                // Commit comes before, not after, the read: once the open reader has been
                // returned, this method has no later point at which to commit.
                dxb.GetDxbInstance.TransactionCommit();
                // Must be set before ExecuteTransactionDataReader, because the behavior is passed
                // to ExecuteReader when the reader is created.
                dxb.GetDxbInstance.CommandBehaviorSetting = CommandBehavior.CloseConnection;
                dataRead = dxb.GetDxbInstance.ExecuteTransactionDataReader(sqlStr);
            }
            catch
            {
                // No reader owns the connection when the statement fails, so the bridge releases it.
                dxb.Dispose();
                // A bare throw keeps the original stack trace after the bridge is disposed.
                throw;
            }
            return dataRead;
        }

        /// <summary>
        /// 靜態方法！快速執行SQL語句
        /// </summary>
        /// <typeparam name="TParameter">參數類型</typeparam>
        /// <param name="sqlStr">SQL語句</param>
        /// <param name="commType">SQL行為</param>
        /// <param name="paramList">參數清單</param>
        /// <returns>IDataReader接口</returns>
        public static IDataReader ExecuteDataReader<TParameter>(string sqlStr, CommandType commType, System.Collections.ObjectModel.Collection<TParameter> paramList) where TParameter : IDataParameter
        {
            // Unlike the non-generic overload, there is no early return for an empty statement;
            // the bridge is always created.
            IDataReader dataRead = null;
            DataExchangeBridge dxb = new DataExchangeBridge();
            try
            {
                // Same order as the other parameterized helpers, with commit first and the
                // CloseConnection behavior set last, just before the reader is created.
                dxb.GetDxbInstance.TransactionCommit();
                dxb.GetDxbInstance.CommandTypeSetting = commType;
                dxb.GetDxbInstance.QueryParameters.Clear();
                foreach (TParameter item in paramList)
                {
                    dxb.GetDxbInstance.QueryParameters.Add(item);
                }
                dxb.GetDxbInstance.PrepareExecute();
                dxb.GetDxbInstance.CommandBehaviorSetting = CommandBehavior.CloseConnection;
                dataRead = dxb.GetDxbInstance.ExecuteTransactionDataReader(sqlStr);
            }
            catch
            {
                // A null parameter list or a failing statement leaves no reader to own the
                // connection, so the bridge releases it.
                dxb.Dispose();
                throw;
            }
            return dataRead;
        }

        /// <summary>
        /// 靜態方法！快速更新數據表（單表更新）
        /// </summary>
        /// <param name="changedTable">數據集</param>
        /// <param name="sqlStr">SQL語句</param>
        /// <returns>有效行數</returns>
        public static int UpdateSingleDataTable(DataTable changedTable, string sqlStr)
        {
            int lastRows = 0;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // sqlStr is the select statement the provider uses to match the changed rows in
                // changedTable; the return value is the provider's count of updated rows.
                lastRows = dxb.GetDxbInstance.UpdateTransactionDataTable(changedTable, sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return lastRows;
        }

        /// <summary>
        /// 靜態方法！快速更新數據表（單表更新）
        /// </summary>
        /// <typeparam name="TParameter">參數類型</typeparam>
        /// <param name="changedTable">數據集</param>
        /// <param name="sqlStr">SQL語句</param>
        /// <param name="commType">SQL行為</param>
        /// <param name="paramList">參數清單</param>
        /// <returns>有效行數</returns>
        public static int UpdateSingleDataTable<TParameter>(DataTable changedTable, string sqlStr, CommandType commType, System.Collections.ObjectModel.Collection<TParameter> paramList)
        {
            int lastRows = 0;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // TParameter has no IDataParameter constraint here, unlike the other generic
                // helpers. Items are added as plain objects through the collection's Add, and the
                // provider's parameter collection decides whether it accepts them.
                dxb.GetDxbInstance.CommandTypeSetting = commType;
                dxb.GetDxbInstance.QueryParameters.Clear();
                foreach (TParameter item in paramList)
                {
                    dxb.GetDxbInstance.QueryParameters.Add(item);
                }
                dxb.GetDxbInstance.PrepareExecute();
                lastRows = dxb.GetDxbInstance.UpdateTransactionDataTable(changedTable, sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return lastRows;
        }

        /// <summary>
        /// 靜態方法！快速填充數據表架構
        /// </summary>
        /// <param name="datTab">數據表對象</param>
        /// <param name="sqlStr">SQL語句</param>
        /// <returns>DataTable數據表架構</returns>
        public static DataTable ExecuteFillSchema(DataTable datTab, string sqlStr)
        {
            DataTable resTab = null;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // Returns whatever the provider's TransactionFillSchema returns for datTab, which
                // may be null, for example when sqlStr is empty.
                resTab = dxb.GetDxbInstance.TransactionFillSchema(datTab, sqlStr);
                dxb.GetDxbInstance.TransactionCommit();
            }
            return resTab;
        }

        /// <summary>
        /// SQL Server 數據庫獲取XML數據信息。快速執行SQL語句返回XML內容
        /// </summary>
        /// <param name="sqlStr">SQL語句</param>
        /// <returns>XML信息內容</returns>
        public static string SqlServerXmlQuery(string sqlStr)
        {
            // The check uses the default connection type, before any connection is opened.
            if (GetCurrentStaticDBType != DBConnectionType.SqlServer)
            {
                // A static method has no bridge and so no _resMgr; a separate ResourceManager
                // reads the message and is released before the throw.
                ResourceManager resMgr = new ResourceManager(typeof(CHSDesc));
                string preStr = resMgr.GetString("Exc_SqlServerOnly");
                resMgr.ReleaseAllResources();
                throw new InvalidOperationException(preStr);
            }
            System.Text.StringBuilder xmlStr = new System.Text.StringBuilder();
            // SqlProvider is used directly because ExecuteTransactionXmlReader and
            // CreateNewBulkCopy are called on it rather than through IDataExchangeBridge.
            using (SqlProvider provider = new SqlProvider(new ConnectionManager()))
            {
                using (XmlReader xr = provider.ExecuteTransactionXmlReader(sqlStr))
                {
                    // The reader starts before the first node; every top-level element of the
                    // result is read, since FOR XML RAW gives one for each row.
                    xr.Read();
                    while (xr.ReadState == ReadState.Interactive)
                        xmlStr.Append(xr.ReadOuterXml());
                }
                // Commit comes after the XmlReader's using block has disposed the reader.
                provider.TransactionCommit();
            }
            // An empty result gives an empty string rather than null.
            return xmlStr.ToString();
        }

        /// <summary>
        /// 靜態方法！創建 SqlBulkCopy 實例,實現順序同步
        /// </summary>
        /// <param name="bulkOptions">SqlBulkCopy配置</param>
        /// <returns>SqlBulkCopy實例</returns>
        public static SqlBulkCopy CreateSqlBulkCopy(SqlBulkCopyOptions bulkOptions)
        {
            SqlBulkCopy bkCp = null;
            using (SqlProvider provider = new SqlProvider(new ConnectionManager()))
            {
                // The SqlBulkCopy is returned after the provider has been committed and disposed;
                // the caller owns it and must dispose it.
                bkCp = provider.CreateNewBulkCopy(bulkOptions);
                provider.TransactionCommit();
            }
            return bkCp;
        }
    }
}
