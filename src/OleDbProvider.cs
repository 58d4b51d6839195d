using System;
using System.Data.OleDb;

namespace DxbClient
{
    /// <summary>
    /// OLE DB bridge: like the other providers, it opens the connection and a transaction at
    /// construction, here with the provider's default isolation level.
    /// </summary>
    class OleDbProvider : DxbBase<OleDbDataAdapter,OleDbConnection,OleDbCommand,OleDbCommandBuilder,OleDbDataReader,OleDbConnectionStringBuilder>, IDataExchangeBridge, IDisposable
    {
        private Boolean _isAttachEvent;
        private OnRowUpdatingEventHandler _onRowUpdatingEvent;
        private OnRowUpdatedEventHandler _onRowUpdatedEvent;

        #region Override Event Handler

        private void _datAdap_RowUpdated(object sender, OleDbRowUpdatedEventArgs e)
        {
            if (this._onRowUpdatedEvent != null)
            {
                _onRowUpdatedEvent(e);
            }
        }

        private void _datAdap_RowUpdating(object sender, OleDbRowUpdatingEventArgs e)
        {
            if (this._onRowUpdatingEvent != null)
            {
                _onRowUpdatingEvent(e);
            }
        }
        #endregion
        #region Initialize method
        /// <summary>
        /// All OLE DB values are read as encrypted byte arrays; none is required, so a missing key
        /// only leaves it out of the connection string.
        /// </summary>
        protected override void InitializeConnStrBuilder(ConnectionManager connMgr)
        {
            //initialize before
            base.InitializeConnStrBuilder(connMgr);
            if (tempTab.ContainsKey("Provider"))
            {
                _connStrBud.Provider = infPro.DecryptString((Byte[])tempTab["Provider"]);
            }
            if (tempTab.ContainsKey("DataSource"))
            {
                _connStrBud.DataSource = infPro.DecryptString((Byte[])tempTab["DataSource"]);
            }
            // Keys without a typed builder property are added as raw connection string keywords
            // passed to the provider.
            if (tempTab.ContainsKey("User ID"))
            {
                _connStrBud.Add("User ID", infPro.DecryptString((Byte[])tempTab["User ID"]));
            }
            if (tempTab.ContainsKey("Password"))
            {
                _connStrBud.Add("Password", infPro.DecryptString((Byte[])tempTab["Password"]));
            }
        }

        /// <summary>
        /// Attaches the row event handlers only once, however many times the adapter is
        /// reinitialized.
        /// </summary>
        protected override void InitializeAdapter(string initQuery)
        {
            base.InitializeAdapter(initQuery);
            if (!_isAttachEvent)
            {
                _datAdap.RowUpdating += new OleDbRowUpdatingEventHandler(_datAdap_RowUpdating);
                _datAdap.RowUpdated += new OleDbRowUpdatedEventHandler(_datAdap_RowUpdated);
                _isAttachEvent = true;
            }
        }
        protected override void InitializeCommandBuilder()
        {
            _commBud.RefreshSchema();
            _commBud.DataAdapter = _datAdap;
            //initialize command builder
            base.InitializeCommandBuilder();
        }
        #endregion
        /// <summary>
        /// The connection stays open and in a transaction from construction until the bridge
        /// commits, rolls back or is disposed.
        /// </summary>
        public OleDbProvider(ConnectionManager connMgr)
            : base(new OleDbDataAdapter(), new OleDbConnection(), new OleDbCommandBuilder(), new OleDbConnectionStringBuilder())
        {
            //read connection options
            //build initialzie adapter,connection,command,commandBuilder
            InitializeConnStrBuilder(connMgr);
            _conn.ConnectionString = _connStrBud.ConnectionString;
            _conn.Open();
            _comm = _conn.CreateCommand();
            _comm.Connection = _conn;
            _comm.Transaction = _conn.BeginTransaction();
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
        public void Dispose()
        {
            if (_commBud != null)
            {
                _commBud.RefreshSchema();
                _commBud.Dispose();
            }
            base.Dispose();
        }
    }
}
