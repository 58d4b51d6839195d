/*
 * Connects an Oracle database for the bridge. The constructor reads the saved connection through
 * the base class into tempTab and decrypts its values into the connection string builder. It then
 * opens the connection and begins the transaction that the bridge's command carries. The adapter's
 * row events are forwarded to the bridge's own OnRowUpdatingEvent and OnRowUpdatedEvent, and are
 * attached the first time the adapter is set up. Dispose releases the command builder before the
 * base class releases the rest.
 */
using System;
using System.Data.OracleClient;
using System.Resources;

namespace DxbClient
{
    /// <summary>
    /// Oracle bridge: like the other providers, it opens the connection and a transaction at
    /// construction, here with the server's default isolation level.
    /// </summary>
    class OracleProvider : DxbBase<OracleDataAdapter,OracleConnection,OracleCommand,OracleCommandBuilder,OracleDataReader,OracleConnectionStringBuilder>, IDataExchangeBridge, IDisposable
    {
        /// <summary>
        /// Holds the messages of CHSDesc. It must exist before the connection settings are read,
        /// because a missing DataSource takes its message from here.
        /// </summary>
        private ResourceManager _resMgr;
        /// <summary>
        /// Keeps InitializeAdapter from attaching the handlers again, which would raise each row
        /// event twice per row.
        /// </summary>
        private Boolean _isAttachEvent;
        private OnRowUpdatingEventHandler _onRowUpdatingEvent;
        private OnRowUpdatedEventHandler _onRowUpdatedEvent;

        #region Override Event Handler

        private void _datAdap_RowUpdated(object sender, OracleRowUpdatedEventArgs e)
        {
            // With no subscriber, the adapter's event is ignored.
            if (this._onRowUpdatedEvent != null)
            {
                _onRowUpdatedEvent(e);
            }
        }

        private void _datAdap_RowUpdating(object sender, OracleRowUpdatingEventArgs e)
        {
            if (this._onRowUpdatingEvent != null)
            {
                _onRowUpdatingEvent(e);
            }
        }
        #endregion
        #region Initialize method
        /// <summary>
        /// The values are read as encrypted byte arrays; DataSource is required and throws when
        /// absent, UserID and Password are optional.
        /// </summary>
        protected override void InitializeConnStrBuilder(ConnectionManager connMgr)
        {
            //initialize before
            base.InitializeConnStrBuilder(connMgr);
            if (tempTab.ContainsKey("DataSource"))
            {
                _connStrBud.DataSource = infPro.DecryptString((Byte[])tempTab["DataSource"]);
            }
            else
            {
                // Construction stops here, before the connection is opened.
                throw new InvalidOperationException(_resMgr.GetString("Exc_Miss_DataSource"));
            }
            if (tempTab.ContainsKey("UserID"))
            {
                // A missing UserID or Password leaves the builder's default for it.
                _connStrBud.UserID = infPro.DecryptString((Byte[])tempTab["UserID"]);
            }
            if (tempTab.ContainsKey("Password"))
            {
                _connStrBud.Password = infPro.DecryptString((Byte[])tempTab["Password"]);
            }
        }

        protected override void InitializeAdapter(string initQuery)
        {
            base.InitializeAdapter(initQuery);
            if (!_isAttachEvent)
            {
                _datAdap.RowUpdating += new OracleRowUpdatingEventHandler(_datAdap_RowUpdating);
                _datAdap.RowUpdated += new OracleRowUpdatedEventHandler(_datAdap_RowUpdated);
                _isAttachEvent = true;
            }
        }
        /// <summary>
        /// RefreshSchema drops commands built for an earlier select, so the builder makes them
        /// again for the adapter's current one before the base setup runs.
        /// </summary>
        protected override void InitializeCommandBuilder()
        {
            _commBud.RefreshSchema();
            _commBud.DataAdapter = _datAdap;
            //initialize command builder
            base.InitializeCommandBuilder();
            // A batch size of 0 lets OracleDataAdapter send all changed rows in the largest
            // batches it supports.
            _datAdap.UpdateBatchSize = 0;
        }
        #endregion
        public OracleProvider(ConnectionManager connMgr)
            : base(new OracleDataAdapter(), new OracleConnection(), new OracleCommandBuilder(), new OracleConnectionStringBuilder())
        {
            // Created first because InitializeConnStrBuilder may need it for its exception
            // message.
            _resMgr = new ResourceManager(typeof(CHSDesc));
            //read connection options
            //build initialzie adapter,connection,command,commandBuilder
            InitializeConnStrBuilder(connMgr);
            // Built only after the builder holds every decrypted value.
            _conn.ConnectionString = _connStrBud.ConnectionString;
            _conn.Open();
            _comm = _conn.CreateCommand();
            _comm.Connection = _conn;
            // The command keeps this transaction, so the statements it runs share it.
            _comm.Transaction = _conn.BeginTransaction();
        }
        #region Add Event
        public event OnRowUpdatingEventHandler OnRowUpdatingEvent
        {
            // Handlers go to the private delegate that _datAdap_RowUpdating calls, not to the
            // adapter itself.
            add { _onRowUpdatingEvent += value; }
            remove { _onRowUpdatingEvent -= value; }
        }
        public event OnRowUpdatedEventHandler OnRowUpdatedEvent
        {
            add { _onRowUpdatedEvent += value; }
            remove { _onRowUpdatedEvent -= value; }
        }
        #endregion
        public void Dispose()
        {
            if (_commBud != null)
            {
                _commBud.RefreshSchema();
                // Refreshed and disposed here, before base.Dispose releases the rest.
                _commBud.Dispose();
            }
            base.Dispose();
        }
        ~OracleProvider()
        {
            _resMgr.ReleaseAllResources();
        }
    }
}
