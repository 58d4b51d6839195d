/*
 * Serves as the SQL Server implementation of the data exchange bridge. The constructor creates the
 * resource manager first, fills the connection string builder from the stored table, opens the
 * connection and starts a read-uncommitted transaction bound to the command. Adapter update events
 * are forwarded to the bridge's own events, and the command builder quotes identifiers in brackets
 * and batches updates. Two extras are offered: a bulk copy on a separate connection and an XML
 * reader run inside the transaction. Dispose clears the command builder, closes any open XML
 * reader and then defers to the base class.
 */
using System;
using System.Data;
using System.Resources;
using System.Data.SqlClient;
using System.Xml;
namespace DxbClient
{
    class SqlProvider : DxbBase<SqlDataAdapter,SqlConnection,SqlCommand,SqlCommandBuilder,SqlDataReader,SqlConnectionStringBuilder>, IDataExchangeBridge, IDisposable
    {
        private ResourceManager _resMgr;
        private SqlBulkCopy _bulkCopy;
        private XmlReader _xmlReader;
        private Boolean _isAttachEvent;
        private OnRowUpdatingEventHandler _onRowUpdatingEvent;
        private OnRowUpdatedEventHandler _onRowUpdatedEvent;
        #region Override Event Handler

        /// <summary>
        /// Both handlers pass the adapter's event args on unchanged and do nothing when no
        /// subscriber is attached.
        /// </summary>
        private void _datAdap_RowUpdated(object sender, SqlRowUpdatedEventArgs e)
        {
            if (this._onRowUpdatedEvent != null)
            {
                _onRowUpdatedEvent(e);
            }
        }

        private void _datAdap_RowUpdating(object sender, SqlRowUpdatingEventArgs e)
        {
            if (this._onRowUpdatingEvent != null)
            {
                _onRowUpdatingEvent(e);
            }
        }
        #endregion
        #region Initialize method
        protected override void InitializeConnStrBuilder(ConnectionManager connMgr)
        {
            //initialize before
            base.InitializeConnStrBuilder(connMgr);

            // Optional keys are applied only when present; flags and numbers are cast directly, so
            // a stored value of another type throws InvalidCastException, while text settings go
            // through ToString.
            if (tempTab.ContainsKey("ApplicationName"))
            {
                _connStrBud.ApplicationName = tempTab["ApplicationName"].ToString();
            }
            if (tempTab.ContainsKey("AsynchronousProcessing"))
            {
                _connStrBud.AsynchronousProcessing = (Boolean)tempTab["AsynchronousProcessing"];
            }
            if (tempTab.ContainsKey("AttachDBFilename"))
            {
                _connStrBud.AttachDBFilename = tempTab["AttachDBFilename"].ToString();
            }
            if (tempTab.ContainsKey("ConnectionReset"))
            {
                _connStrBud.ConnectionReset = (Boolean)tempTab["ConnectionReset"];
            }
            if (tempTab.ContainsKey("ConnectTimeout"))
            {
                _connStrBud.ConnectTimeout = (Int32)tempTab["ConnectTimeout"];
            }
            if (tempTab.ContainsKey("ContextConnection"))
            {
                _connStrBud.ContextConnection = (Boolean)tempTab["ContextConnection"];
            }
            if (tempTab.ContainsKey("CurrentLanguage"))
            {
                _connStrBud.CurrentLanguage = tempTab["CurrentLanguage"].ToString();
            }
            // DataSource and InitialCatalog are required: either one missing throws
            // InvalidOperationException with a resource message, which needs _resMgr to exist
            // before this method runs. Both, like Password and UserID, are stored as byte arrays
            // and decrypted.
            if (tempTab.ContainsKey("DataSource"))
            {
                _connStrBud.DataSource = infPro.DecryptString((Byte[])tempTab["DataSource"]);
            }
            else
            {
                throw new InvalidOperationException(_resMgr.GetString("Exc_Miss_DataSource"));
            }
            if (tempTab.ContainsKey("Encrypt"))
            {
                _connStrBud.Encrypt = (Boolean)tempTab["Encrypt"];
            }
            if (tempTab.ContainsKey("Enlist"))
            {
                _connStrBud.Enlist = (Boolean)tempTab["Enlist"];
            }
            if (tempTab.ContainsKey("FailoverPartner"))
            {
                _connStrBud.FailoverPartner = tempTab["FailoverPartner"].ToString();
            }
            if (tempTab.ContainsKey("InitialCatalog"))
            {
                _connStrBud.InitialCatalog = infPro.DecryptString((Byte[])tempTab["InitialCatalog"]);
            }
            else
            {
                throw new InvalidOperationException(_resMgr.GetString("Exc_Miss_InitialCatalog"));
            }
            if (tempTab.ContainsKey("IntegratedSecurity"))
            {
                _connStrBud.IntegratedSecurity = (Boolean)tempTab["IntegratedSecurity"];
            }
            if (tempTab.ContainsKey("LoadBalanceTimeout"))
            {
                _connStrBud.LoadBalanceTimeout = (Int32)tempTab["LoadBalanceTimeout"];
            }
            if (tempTab.ContainsKey("MaxPoolSize"))
            {
                _connStrBud.MaxPoolSize = (Int32)tempTab["MaxPoolSize"];
            }
            if (tempTab.ContainsKey("MinPoolSize"))
            {
                _connStrBud.MinPoolSize = (Int32)tempTab["MinPoolSize"];
            }
            if (tempTab.ContainsKey("MultipleActiveResultSets"))
            {
                _connStrBud.MultipleActiveResultSets = (Boolean)tempTab["MultipleActiveResultSets"];
            }
            if (tempTab.ContainsKey("NetworkLibrary"))
            {
                _connStrBud.NetworkLibrary = tempTab["NetworkLibrary"].ToString();
            }
            if (tempTab.ContainsKey("PacketSize"))
            {
                _connStrBud.PacketSize = (Int32)tempTab["PacketSize"];
            }
            if (tempTab.ContainsKey("Password"))
            {
                _connStrBud.Password = infPro.DecryptString((Byte[])tempTab["Password"]);
            }
            if (tempTab.ContainsKey("PersistSecurityInfo"))
            {
                _connStrBud.PersistSecurityInfo = (Boolean)tempTab["PersistSecurityInfo"];
            }
            if (tempTab.ContainsKey("Pooling"))
            {
                _connStrBud.Pooling = (Boolean)tempTab["Pooling"];
            }
            if (tempTab.ContainsKey("Replication"))
            {
                _connStrBud.Replication = (Boolean)tempTab["Replication"];
            }
            if (tempTab.ContainsKey("TrustServerCertificate"))
            {
                _connStrBud.TrustServerCertificate = (Boolean)tempTab["TrustServerCertificate"];
            }
            if (tempTab.ContainsKey("TypeSystemVersion"))
            {
                _connStrBud.TypeSystemVersion = tempTab["TypeSystemVersion"].ToString();
            }
            if (tempTab.ContainsKey("UserID"))
            {
                _connStrBud.UserID = infPro.DecryptString((Byte[])tempTab["UserID"]);
            }
            if (tempTab.ContainsKey("UserInstance"))
            {
                _connStrBud.UserInstance = (Boolean)tempTab["UserInstance"];
            }
            if (tempTab.ContainsKey("WorkstationID"))
            {
                _connStrBud.WorkstationID = tempTab["WorkstationID"].ToString();
            }
        }

        protected override void InitializeAdapter(string initQuery)
        {
            base.InitializeAdapter(initQuery);
            // The flag stops the handlers from being attached again on a later initialization,
            // which would forward each event more than once.
            if (!_isAttachEvent)
            {
                _datAdap.RowUpdating += new SqlRowUpdatingEventHandler(_datAdap_RowUpdating);
                _datAdap.RowUpdated += new SqlRowUpdatedEventHandler(_datAdap_RowUpdated);
                _isAttachEvent = true;
            }
        }
        protected override void InitializeCommandBuilder()
        {
            _commBud.RefreshSchema();
            _commBud.DataAdapter = _datAdap;
            // Bracket quoting lets generated commands handle table or column names that are
            // keywords or contain spaces, e.g. a column Order Date becomes [Order Date].
            _commBud.QuotePrefix = "[";
            _commBud.QuoteSuffix = "]";
            //initialize command builder
            base.InitializeCommandBuilder();
            // A batch size of 0 lets SqlDataAdapter send all changed rows in the largest batches
            // it supports.
            _datAdap.UpdateBatchSize = 0;
        }
        #endregion

        public SqlProvider(ConnectionManager connMgr)
            : base(new SqlDataAdapter(), new SqlConnection(), new SqlCommandBuilder(), new SqlConnectionStringBuilder())
        {
            // Created before InitializeConnStrBuilder, because that method uses it for its
            // missing-setting errors.
            _resMgr = new ResourceManager(typeof(CHSDesc));
            //read connection options
            //build initialzie adapter,connection,command,commandBuilder
            InitializeConnStrBuilder(connMgr);
            _conn.ConnectionString = _connStrBud.ConnectionString;
            _conn.Open();
            _comm = _conn.CreateCommand();
            _comm.Connection = _conn;
            // ReadUncommitted lets reads in this transaction see rows that other transactions have
            // changed but not yet committed; the transaction is open from construction, so all
            // work through _comm is part of it until commit or rollback.
            _comm.Transaction = _conn.BeginTransaction(IsolationLevel.ReadUncommitted);
        }

        #region Add Event
        public event OnRowUpdatingEventHandler OnRowUpdatingEvent
        {
            add { _onRowUpdatingEvent += value; }
            remove { _onRowUpdatingEvent -= value; }
        }
        public event OnRowUpdatedEventHandler OnRowUpdatedEvent
        {
            add { _onRowUpdatedEvent += value; }
            remove { _onRowUpdatedEvent -= value; }
        }
        #endregion
        /// <summary>
        /// The bulk copy is built from the connection string, so it opens its own connection and
        /// its writes are not part of this provider's transaction; the field keeps only the most
        /// recently created instance.
        /// </summary>
        public SqlBulkCopy CreateNewBulkCopy(SqlBulkCopyOptions bulkOptions)
        {
            //create a new bulk copy,and change default connection string
            _bulkCopy = new SqlBulkCopy(_connStrBud.ConnectionString, bulkOptions);
            return _bulkCopy;
        }

        public XmlReader ExecuteTransactionXmlReader(string xmlsqlStr)
        {
            //---------------------------------
            //if query string is null return null
            //otherwise running xml stream read
            if (xmlsqlStr == null || xmlsqlStr.Length == 0)
            {
                return null;
            }
            _xmlReader = null;
            _comm.CommandText = xmlsqlStr;
            try
            {
                if (_comm.Connection.State != ConnectionState.Open)
                {
                    _comm.Connection.Open();
                }
                // ExecuteXmlReader expects a query that returns XML, such as one using FOR XML;
                // while the reader is open the connection cannot run other commands unless
                // MultipleActiveResultSets is enabled.
                _xmlReader = _comm.ExecuteXmlReader();
            }
            catch
            {
                // A failure rolls back the whole provider transaction, so earlier uncommitted work
                // through this bridge is lost too, before the exception is rethrown.
                if (_comm.Transaction != null)
                {
                    _comm.Transaction.Rollback();
                }
                throw;
            }
            return _xmlReader;
        }

        public void Dispose()
        {
            if (_commBud != null)
            {
                // RefreshSchema clears the builder's cached schema before it is disposed.
                _commBud.RefreshSchema();
                _commBud.Dispose();
            }
            // Only the reader from the latest ExecuteTransactionXmlReader call is held, so that is
            // the one closed here.
            if (_xmlReader != null)
            {
                _xmlReader.Close();
            }
            base.Dispose();
        }
        ~SqlProvider()
        {
            // Releases the resources the manager has cached when the object is collected.
            _resMgr.ReleaseAllResources();
        }
    }
}
