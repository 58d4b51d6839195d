/*
 * Generic core over one ADO.NET provider: a subclass passes in its adapter, connection, command
 * builder and connection string builder, and the methods run queries, fills, schema reads and
 * updates through them. One command, _comm, is shared: InitializeAdapter makes it the adapter's
 * select command unless one is already set, so its text, type, parameters and transaction carry
 * over between calls. The constructor never sets _comm, so a subclass must assign it first. The
 * execution methods roll back the transaction when a call fails and rethrow; TransactionCommit,
 * TransactionRollback and Dispose end the transaction and close the connection.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Collections;
using System.Globalization;

namespace DxbClient
{
    /// <summary>
    /// 數據交換器類
    /// </summary>
    /// <typeparam name="TDataAdapter">實現 DbDataAdapter 類的類型</typeparam>
    /// <typeparam name="TConnection">實現 DbConnection 類的類型</typeparam>
    /// <typeparam name="TCommand">實現 DbCommand 類的類型</typeparam>
    /// <typeparam name="TCommandBuilder">實現 DbCommandBuilder 類的類型</typeparam>
    /// <typeparam name="TDataReader">實現 DbDataReader 類的類型</typeparam>
    /// <typeparam name="TConnectionStringBuilder">實現 DbConnectionStringBuilder 類的類型</typeparam>
    internal class DxbBase<TDataAdapter, TConnection, TCommand, TCommandBuilder, TDataReader, TConnectionStringBuilder> : IDisposable
        where TDataAdapter : DbDataAdapter
        where TConnection : DbConnection
        where TCommand : DbCommand
        where TCommandBuilder : DbCommandBuilder
        where TDataReader : DbDataReader
        where TConnectionStringBuilder : DbConnectionStringBuilder
    {
        #region Protected fields

        /// <summary>
        /// 數據關系映射
        /// </summary>
        protected TDataAdapter _datAdap;
        /// <summary>
        /// 數據庫連接
        /// </summary>
        protected TConnection _conn;

        /// <summary>
        /// 數據庫命令
        /// </summary>
        protected TCommand _comm;
        /// <summary>
        /// 動態數據庫命令
        /// </summary>
        protected TCommandBuilder _commBud;
        /// <summary>
        /// 數據讀取器
        /// </summary>
        protected TDataReader _datRead;
        /// <summary>
        /// 連接字符串構建器
        /// </summary>
        protected TConnectionStringBuilder _connStrBud;
        /// <summary>
        /// 必須，但可以為空。DataReader讀取的行為模式
        /// </summary>
        protected CommandBehavior _cBeh;

        /// <summary>
        /// 查詢架構的格式
        /// </summary>
        private SchemaType _schemaType;
        /// <summary>
        /// 對大小寫不敏感的字符的標準轉換
        /// </summary>
        private CultureInfo _dtLocale;
        /// <summary>
        /// 最近一次經 FillError 事件交給處理程序的錯誤
        /// </summary>
        private Exception _fillError;
        /// <summary>
        /// 儲存的 HashTable 數據
        /// </summary>
        protected Hashtable tempTab;

        /// <summary>
        /// 數據庫信息保護器
        /// </summary>
        protected InforProtection infPro;
        #endregion

        #region Ctor

        /// <summary>
        /// 實例化數據交換器對象
        /// </summary>
        /// <param name="adap">數據關系映射</param>
        /// <param name="conn">數據庫連接</param>
        /// <param name="commbud">動態數據庫命令</param>
        /// <param name="builder">連接字符串構建器</param>
        protected DxbBase(TDataAdapter adap, TConnection conn, TCommandBuilder commbud, TConnectionStringBuilder builder)
        {
            _datAdap = adap;
            _conn = conn;
            _commBud = commbud;
            // OverwriteChanges makes the generated update and delete commands find rows by primary
            // key alone, without comparing the other original column values.
            _commBud.ConflictOption = ConflictOption.OverwriteChanges;
            // With SetAllValues false, a generated UPDATE sets only the columns that changed in
            // each row.
            _commBud.SetAllValues = false;
            _connStrBud = builder;
            _cBeh = CommandBehavior.Default;
            // Tables and data sets created later get this locale unless DataCulture is changed
            // first.
            _dtLocale = CultureInfo.CurrentUICulture;
            // Mapped makes FillSchema apply the adapter's table and column mappings to the schema
            // it builds.
            _schemaType = SchemaType.Mapped;
            infPro = new InforProtection();
        }
        #endregion

        /// <summary>
        /// 初始化數據關系映射指定的SQL語句
        /// </summary>
        protected virtual void InitializeAdapter(string initQuery)
        {
            // Only the first call does any work. This keeps the FillError handler from being
            // attached more than once, and it is why every caller sets CommandText again itself.
            if (_datAdap.SelectCommand != null)
                return;
            // The select command is the same object as _comm, so QueryParameters,
            // CommandTypeSetting and the transaction on _comm also apply to adapter fills.
            _datAdap.SelectCommand = _comm;
            _datAdap.SelectCommand.CommandText = initQuery;
            // Routes adapter fill errors through _datAdap_FillError so that OnFillErrorEvent
            // subscribers see them.
            _datAdap.FillError += new FillErrorEventHandler(_datAdap_FillError);
        }

        /// <summary>
        /// 在更新、刷新或跌價應用於 System.Data.DataTable 時發生
        /// </summary>
        /// <param name="sender">事件來源</param>
        /// <param name="e">填充錯誤的事件數據</param>
        private void _datAdap_FillError(object sender, FillErrorEventArgs e)
        {
            // The handler is optional; with no subscriber, _fillError is still recorded, and
            // GetSingleDataTable then rethrows because OnFillErrorEvent is null.
            if (OnFillErrorEvent != null)
                OnFillErrorEvent(e);
            // The adapter throws this error if the handler does not let the fill continue.
            _fillError = e.Errors;
        }

        /// <summary>
        /// 初始化命令創建器
        /// </summary>
        protected virtual void InitializeCommandBuilder()
        {
            // Insert, update and delete commands are generated only for a Text select; otherwise
            // the adapter keeps whatever commands it already has.
            if (_datAdap.SelectCommand == null || _datAdap.SelectCommand.CommandType != CommandType.Text)
                return;
            _datAdap.InsertCommand = _commBud.GetInsertCommand();
            // Each generated command gets the select command's transaction; ADO.NET providers such
            // as SqlClient reject a command on a connection with a pending local transaction
            // unless that transaction is set on the command.
            _datAdap.InsertCommand.Transaction = _datAdap.SelectCommand.Transaction;
            _datAdap.DeleteCommand = _commBud.GetDeleteCommand();
            _datAdap.DeleteCommand.Transaction = _datAdap.SelectCommand.Transaction;
            _datAdap.UpdateCommand = _commBud.GetUpdateCommand();
            _datAdap.UpdateCommand.Transaction = _datAdap.SelectCommand.Transaction;
        }

        /// <summary>
        /// 初始化連接字符創構建器
        /// </summary>
        protected virtual void InitializeConnStrBuilder(ConnectionManager connMgr)
        {
            RestoreConnectionInfor resInfor = new RestoreConnectionInfor(connMgr);
            // The connection settings from the manager are kept in tempTab for subclasses to read.
            tempTab = resInfor.GetConnectionHashtable;
            // Hides ConnectionString from designer property browsing.
            _connStrBud.BrowsableConnectionString = false;
        }

        #region Public members & methods

        /// <summary>
        /// 事務的隔離級別
        /// </summary>
        public IsolationLevel TransactionIsolationLevel
        {
            get
            {
                // Requires a transaction on _comm; with none, reading IsolationLevel from the null
                // Transaction throws.
                return _comm.Transaction.IsolationLevel;
            }
            set
            {
                // BeginTransaction needs an open connection, so the connection is opened here if
                // needed.
                if (_comm.Connection.State != ConnectionState.Open)
                    _comm.Connection.Open();
                // A transaction already in progress is committed first, so its work is kept; if
                // that commit fails, it is rolled back and the error rethrown. Changing the level
                // therefore splits the work into two transactions.
                if (_comm.Transaction != null)
                {
                    try
                    {
                        _comm.Transaction.Commit();
                    }
                    catch
                    {
                        _comm.Transaction.Rollback();
                        throw;
                    }
                }
                // The new transaction is started on _conn with the requested level and then
                // attached to _comm.
                _comm.Transaction = _conn.BeginTransaction(value);
                // Only adapter commands that have no transaction yet are given the select
                // command's transaction.
                if (_datAdap != null && _datAdap.InsertCommand != null && _datAdap.InsertCommand.Transaction == null)
                    _datAdap.InsertCommand.Transaction = _datAdap.SelectCommand.Transaction;
                if (_datAdap != null && _datAdap.InsertCommand != null && _datAdap.UpdateCommand.Transaction == null)
                    _datAdap.UpdateCommand.Transaction = _datAdap.SelectCommand.Transaction;
                if (_datAdap != null && _datAdap.InsertCommand != null && _datAdap.DeleteCommand.Transaction == null)
                    _datAdap.DeleteCommand.Transaction = _datAdap.SelectCommand.Transaction;
            }
        }

        /// <summary>
        /// 命令參數
        /// </summary>
        public IDataParameterCollection QueryParameters
        {
            get
            {
                // The parameters belong to the shared _comm, so they stay in place for every later
                // call until cleared.
                return _comm.Parameters;
            }
        }

        /// <summary>
        /// 執行Sql語句方式設置
        /// </summary>
        public CommandType CommandTypeSetting
        {
            get
            {
                return _comm.CommandType;
            }
            set
            {
                // Because _comm is also the select command, this affects fills as well; FillSchema
                // in GetSingleDataTable and command generation in InitializeCommandBuilder run
                // only when it is Text.
                _comm.CommandType = value;
            }
        }

        /// <summary>
        /// 填充數據表時的行為模式設置
        /// </summary>
        public CommandBehavior CommandBehaviorSetting
        {
            get
            {
                // Only ExecuteTransactionDataReader reads this value.
                return _cBeh;
            }
            set
            {
                _cBeh = value;
            }
        }

        /// <summary>
        /// 取得或設置查詢架構的格式
        /// </summary>
        public SchemaType FillSchemaType
        {
            get
            {
                return _schemaType;
            }
            set
            {
                _schemaType = value;
            }
        }

        /// <summary>
        /// 取得或設置對大小寫不敏感的字符的標準轉換
        /// </summary>
        public CultureInfo DataCulture
        {
            get
            {
                // Used as the Locale of tables from GetSingleDataTable and of data sets that
                // FillDataSet creates itself.
                return _dtLocale;
            }
            set
            {
                _dtLocale = value;
            }
        }

        /// <summary>
        /// 取得數據庫連接字符串
        /// </summary>
        public string GetConnectionString
        {
            get
            {
                return _conn.ConnectionString;
            }
        }

        /// <summary>
        /// 取得查詢結果表
        /// </summary>
        /// <param name="queryStr">查詢語句</param>
        /// <returns>查詢結果表結果集</returns>
        public DataTable GetSingleDataTable(string queryStr)
        {
            // A null or empty query returns null without touching the adapter or the database.
            if (queryStr == null || queryStr.Length == 0)
                return null;
            InitializeAdapter(queryStr);
            // Set on every call, because InitializeAdapter writes the text only on its first call.
            _datAdap.SelectCommand.CommandText = queryStr;
            DataTable dt = new DataTable();
            // The locale is set before FillSchema so the schema and rows are built under it.
            dt.Locale = _dtLocale;
            try
            {
                // For a stored procedure, FillSchema is skipped, so the table gets its columns
                // from Fill alone, with no keys or constraints.
                if (_datAdap.SelectCommand.CommandType == CommandType.Text)
                    dt = _datAdap.FillSchema(dt, _schemaType);
                // Guards against a null table returned by FillSchema.
                if (dt != null)
                    _datAdap.Fill(dt);
            }
            catch (Exception ex)
            {
                // With a FillError handler attached, an error it was told of is swallowed and the
                // partly filled table is returned; any other error, such as one from the database,
                // rolls the transaction back and is passed on.
                if (OnFillErrorEvent == null || ex != _fillError)
                {
                    if (_datAdap.SelectCommand.Transaction != null)
                        _datAdap.SelectCommand.Transaction.Rollback();
                    throw;
                }
            }
            return dt;
        }

        /// <summary>
        /// 將查詢結果表填充到指定的表實例
        /// </summary>
        /// <param name="tabToFill">需要填充的數據表實例</param>
        /// <param name="queryStr">查詢語句</param>
        /// <returns>實際填充有效行數</returns>
        public int FillSingleDataTable(DataTable tabToFill, string queryStr)
        {
            // A null or empty query returns 0 and leaves tabToFill untouched.
            if (queryStr == null || queryStr.Length == 0)
                return 0;
            InitializeAdapter(queryStr);
            _datAdap.SelectCommand.CommandText = queryStr;
            int rows = 0;
            try
            {
                // Fill adds rows to the caller's table, or refreshes matching rows if the table
                // has a primary key, and returns how many rows were added or refreshed.
                rows = _datAdap.Fill(tabToFill);
            }
            catch
            {
                if (_datAdap.SelectCommand.Transaction != null)
                    _datAdap.SelectCommand.Transaction.Rollback();
                throw;
            }
            return rows;
        }

        /// <summary>
        /// 將一個或多個查詢語句結果集填充到一個數據集
        /// </summary>
        /// <param name="dsToFill">需要填充的數據集</param>
        /// <param name="tabName">數據集保存新數據表的配置名</param>
        /// <param name="queryStr">查詢語句</param>
        /// <returns>添加或刷新到 System.Data.DataSet 中行的數量</returns>
        public int FillDataSet(DataSet dsToFill, string tabName, string queryStr)
        {
            // A null dsToFill gets a local DataSet with the DataCulture locale; only the row count
            // leaves the method.
            if (dsToFill == null)
            {
                dsToFill = new DataSet();
                dsToFill.Locale = _dtLocale;
            }
            InitializeAdapter(queryStr);
            int rows = 0;
            try
            {
                _datAdap.SelectCommand.CommandText = queryStr;
                // With no table name, the adapter uses its default names, Table, Table1 and so on,
                // one for each result set.
                if (tabName == null || tabName.Length == 0)
                    rows = _datAdap.Fill(dsToFill);
                else
                    rows = _datAdap.Fill(dsToFill, tabName);
            }
            catch
            {
                if (_datAdap.SelectCommand.Transaction != null)
                    _datAdap.SelectCommand.Transaction.Rollback();
                throw;
            }
            return rows;
        }

        /// <summary>
        /// 將多個查詢語句結果集分別填充到數據集的各個數據表
        /// </summary>
        /// <param name="dsToFill">需要填充的數據集</param>
        /// <param name="queryStrs">查詢語句數組</param>
        /// <returns>添加或刷新到 System.Data.DataSet 中行的數量</returns>
        public int FillDataSet(DataSet dsToFill, string[] queryStrs)
        {
            // A null array returns 0, and an empty array also returns 0.
            if (queryStrs == null)
                return 0;
            // Each statement fills its own table, named Table1, Table2 and so on as
            // TransactionFillSchema names them.
            int i = 1;
            int rows = 0;
            foreach (string singleSql in queryStrs)
            {
                // For example, two statements returning 3 and 5 rows fill Table1 and Table2 and
                // return 8.
                rows += FillDataSet(dsToFill, string.Format(CultureInfo.InvariantCulture, "Table{0}", i++), singleSql);
            }
            return rows;
        }

        /// <summary>
        /// 更新數據庫數據表（單表更新）
        /// </summary>
        /// <param name="changedTable">數據成功刷新返回已修改的數據表</param>
        /// <returns>新數據更新成功的行數</returns>
        public int UpdateSingleDataTable(DataTable changedTable)
        {
            // GetChanges returns null when no row is added, modified or deleted, so an unchanged
            // table returns 0 without touching the adapter.
            if (changedTable == null || changedTable.GetChanges() == null)
                return 0;
            // The table name is inserted as written, so changedTable.TableName must name the
            // database table, and that table must have a primary key for the command builder to
            // generate update and delete commands.
            string tempStr = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", changedTable.TableName);
            // The adapter is initialized first so a bridge that has run no query yet has a select
            // command. The previous query is kept so it can be restored after the update; on
            // failure it is not restored.
            InitializeAdapter(tempStr);
            string oldStr = _datAdap.SelectCommand.CommandText;
            _datAdap.SelectCommand.CommandText = tempStr;
            InitializeCommandBuilder();
            int rows = 0;
            try
            {
                // Update runs the insert, update or delete command for each changed row and
                // returns how many rows it applied.
                rows = _datAdap.Update(changedTable);
            }
            catch
            {
                if (_datAdap.SelectCommand.Transaction != null)
                    _datAdap.SelectCommand.Transaction.Rollback();
                throw;
            }
            // Restores the previous query only after a successful update.
            _datAdap.SelectCommand.CommandText = oldStr;
            return rows;
        }

        /// <summary>
        /// 更新數據庫數據表（按Sql條件更新）
        /// </summary>
        /// <param name="changedDT">數據成功刷新返回已修改的數據表</param>
        /// <param name="sqlStr">更新新數據Sql語句</param>
        /// <returns>新數據更新成功的行數</returns>
        public int UpdateTransactionDataTable(DataTable changedDT, string sqlStr)
        {
            if (changedDT == null || changedDT.GetChanges() == null)
                return 0;
            if (sqlStr == null || sqlStr.Length == 0)
                return 0;
            InitializeAdapter(sqlStr);
            // The statement becomes the select that the command builder derives its commands from,
            // so it must read a single table that includes the key columns.
            _datAdap.SelectCommand.CommandText = sqlStr;
            InitializeCommandBuilder();
            int rows = 0;
            try
            {
                rows = _datAdap.Update(changedDT);
            }
            catch
            {
                if (_datAdap.SelectCommand.Transaction != null)
                    _datAdap.SelectCommand.Transaction.Rollback();
                throw;
            }
            return rows;
        }

        /// <summary>
        /// 執行SQL語句代碼
        /// </summary>
        /// <param name="sqlStr">SQL語句代碼</param>
        /// <returns>受影響有效行數</returns>
        public int ExecuteTransactionSql(string sqlStr)
        {
            if (sqlStr == null || sqlStr.Length == 0)
                return 0;
            int rows = 0;
            // Writes over the shared command's text, which is also the adapter's select text; the
            // fill methods set their own text again before they run.
            _comm.CommandText = sqlStr;
            try
            {
                // The connection is opened if needed and left open; TransactionCommit,
                // TransactionRollback or Dispose closes it.
                if (_comm.Connection.State != ConnectionState.Open)
                    _comm.Connection.Open();
                // ExecuteNonQuery returns the number of rows affected; for statements that affect
                // no rows, such as a SELECT, providers such as SqlClient return -1.
                rows = _comm.ExecuteNonQuery();
            }
            catch
            {
                if (_comm.Transaction != null)
                    _comm.Transaction.Rollback();
                throw;
            }
            return rows;
        }

        /// <summary>
        /// 執行SQL語句代碼（返回第一個唯一值）
        /// </summary>
        /// <param name="sqlStr">SQL語句代碼</param>
        /// <returns>只返回第一列數據</returns>
        public object ExecuteTransactionScalar(string sqlStr)
        {
            if (sqlStr == null || sqlStr.Length == 0)
                return null;
            _comm.CommandText = sqlStr;
            try
            {
                if (_comm.Connection.State != ConnectionState.Open)
                    _comm.Connection.Open();
                // Returns the first column of the first row; this is null when there are no rows
                // and DBNull when that value is null.
                return _comm.ExecuteScalar();
            }
            catch
            {
                if (_comm.Transaction != null)
                    _comm.Transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 執行SQL語句代碼（實現 DataReader 讀取）
        /// </summary>
        /// <param name="sqlStr">SQL語句代碼</param>
        /// <returns>最新行數據讀取器</returns>
        public IDataReader ExecuteTransactionDataReader(string sqlStr)
        {
            if (sqlStr == null || sqlStr.Length == 0)
                return null;
            _comm.CommandText = sqlStr;
            try
            {
                if (_comm.Connection.State != ConnectionState.Open)
                    _comm.Connection.Open();
                // The reader is kept in _datRead so Dispose can close it. With the Default
                // behavior, the connection stays open after the reader closes, until
                // TransactionCommit, TransactionRollback or Dispose.
                _datRead = (TDataReader)_comm.ExecuteReader(_cBeh);
            }
            catch
            {
                // If ExecuteReader throws, _datRead still holds any reader from an earlier call,
                // and that reader is closed here.
                if (_datRead != null)
                    _datRead.Close();
                if (_comm.Transaction != null)
                    _comm.Transaction.Rollback();
                throw;
            }
            return _datRead;
        }

        /// <summary>
        /// 獲取單表架構
        /// </summary>
        /// <param name="datTab">需要獲取架構的數據表對象</param>
        /// <param name="sqlStr">執行Sql語句</param>
        /// <returns>架構表</returns>
        public DataTable TransactionFillSchema(DataTable datTab, string sqlStr)
        {
            if (sqlStr == null || sqlStr.Length == 0)
                return null;
            // A null table returns null, as a null or empty statement does.
            if (datTab == null)
                return null;
            InitializeAdapter(sqlStr);
            _datAdap.SelectCommand.CommandText = sqlStr;
            try
            {
                // FillSchema adds columns, keys and constraints to datTab without loading any
                // rows, and returns that table.
                datTab = _datAdap.FillSchema(datTab, _schemaType);
            }
            catch
            {
                if (_datAdap.SelectCommand.Transaction != null)
                    _datAdap.SelectCommand.Transaction.Rollback();
                throw;
            }
            return datTab;
        }

        /// <summary>
        /// 給所有的Sql語句獲取架構
        /// </summary>
        /// <param name="datSet">需要獲取架構的數據集</param>
        /// <param name="sqlStr">執行的Sql語句</param>
        /// <returns>架構表</returns>
        public DataTable[] TransactionFillSchema(DataSet datSet, string[] sqlStr)
        {
            if (sqlStr == null)
                return null;
            if (datSet == null)
            {
                datSet = new DataSet();
                // The local set uses the invariant culture, unlike FillDataSet, which uses
                // DataCulture.
                datSet.Locale = CultureInfo.InvariantCulture;
            }

            int i = 1;
            ArrayList retDatTab = new ArrayList();

            foreach (string singleSql in sqlStr)
            {
                // For example, two statements with one result set each add schemas named Table1
                // and Table2, and the result holds those two tables in that order.
                DataTable[] singleTabs = TransactionFillSchema(datSet, singleSql, string.Format(CultureInfo.InvariantCulture, "Table{0}", i++));
                // A null result from the single-statement overload adds nothing, so the array can
                // be shorter than sqlStr.
                if (singleTabs != null)
                    retDatTab.AddRange(singleTabs);
            }

            // The tables of every statement are returned, in the order of the statements.
            return (DataTable[])retDatTab.ToArray(typeof(DataTable));
        }

        /// <summary>
        /// 給 System.Data.DataSet 獲取架構
        /// </summary>
        /// <param name="datSet">需要獲取架構的數據集對象</param>
        /// <param name="sqlStr">用於檢索模式的 SQL語句 字符串</param>
        /// <param name="aliasName">要求的源表映射到的 System.Data.DataTable 的名稱</param>
        /// <returns>System.Data.DataTable 對象的一個數組</returns>
        public DataTable[] TransactionFillSchema(DataSet datSet, string sqlStr, string aliasName)
        {
            if (sqlStr == null)
                return null;
            if (datSet == null)
                return null;
            InitializeAdapter(sqlStr);
            _datAdap.SelectCommand.CommandText = sqlStr;
            DataTable[] datArray = null;
            try
            {
                // Without an alias, the adapter's default table mapping names the tables.
                if (string.IsNullOrEmpty(aliasName))
                    datArray = _datAdap.FillSchema(datSet, _schemaType);
                else
                    datArray = _datAdap.FillSchema(datSet, _schemaType, aliasName);
            }
            catch
            {
                if (_datAdap.SelectCommand.Transaction != null)
                    _datAdap.SelectCommand.Transaction.Rollback();
                throw;
            }
            return datArray;
        }

        /// <summary>
        /// 創建 Command 對象的一個準備（或編譯）的版本
        /// </summary>
        public void PrepareExecute()
        {
            // The command text is set only by the execution methods, so calling this before any
            // execution does nothing.
            if (string.IsNullOrEmpty(_comm.CommandText))
                return;
            _comm.Prepare();
        }

        /// <summary>
        /// 嘗試取消執行
        /// </summary>
        public void CancelExecute()
        {
            _comm.Cancel();
        }

        /// <summary>
        /// 創建 System.Data.IDataParameter 對象的一個新實例
        /// </summary>
        /// <returns>System.Data.IDataParameter 對象</returns>
        public IDataParameter CreateQueryParameter()
        {
            // The new parameter is not added to QueryParameters; the caller must add it.
            return _comm.CreateParameter();
        }

        /// <summary>
        /// 事務提交
        /// </summary>
        public void TransactionCommit()
        {
            // After the commit the connection is closed; the next execution method reopens it.
            if (_comm.Transaction != null)
                _comm.Transaction.Commit();
            if (_conn != null && _conn.State != ConnectionState.Closed)
                _conn.Close();
        }

        /// <summary>
        /// 事務回滾
        /// </summary>
        public void TransactionRollback()
        {
            // Mirrors TransactionCommit, but discards the transaction's work before closing the
            // connection.
            if (_comm.Transaction != null)
                _comm.Transaction.Rollback();
            if (_conn != null && _conn.State != ConnectionState.Closed)
                _conn.Close();
        }

        /// <summary>
        /// 在更新、刷新或跌價應用於 System.Data.DataTable 時發生
        /// </summary>
        public event OnFillErrorEventHandler OnFillErrorEvent;

        /// <summary>
        /// 釋放實現了 System.IDisposable 接口的對象和其成員佔用的托管或非托管的資源.
        /// </summary>
        public void Dispose()
        {
            // The reader is closed before the transaction and connection are dealt with, because
            // many providers cannot run other commands on a connection while a reader on it is
            // still open.
            if (_datRead != null && !_datRead.IsClosed)
            {
                _datRead.Close();
                _datRead.Dispose();
            }
            else if(_datRead != null)
            {
                _datRead.Dispose();
            }

            // A pending transaction is committed on dispose, not rolled back, so work left
            // uncommitted is kept.
            if (_comm != null && _comm.Transaction != null)
            {
                try
                {
                    _comm.Transaction.Commit();
                }
                catch
                {
                    try
                    {
                        _comm.Transaction.Rollback();
                    }
                    finally
                    {
                        // A failed commit still closes and releases the connection before its
                        // error is passed on.
                        _conn.Dispose();
                    }
                    throw;
                }
            }
            // An open connection is closed and then disposed; one already closed is only disposed.
            if (_conn != null && _conn.State != ConnectionState.Closed)
            {
                _conn.Close();
                _conn.Dispose();
            }
            else if (_conn != null && _conn.State == ConnectionState.Closed)
            {
                _conn.Dispose();
            }
            // The adapter is disposed last, after the connection that its commands use.
            if (_datAdap != null)
            {
                _datAdap.Dispose();
            }

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
