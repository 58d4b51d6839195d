/*
 * Serves as the ODBC implementation of the data exchange bridge: the constructor fills the
 * connection string builder from the stored connection table, opens the connection and starts one
 * transaction that the command is bound to. Adapter row-updating and row-updated events are
 * forwarded to subscribers of the bridge's own events, and Dispose clears the command builder's
 * schema before handing cleanup to the base class.
 */
using System;
using System.Data.Odbc;

namespace DxbClient
{
    class OdbcProvider : DxbBase<OdbcDataAdapter,OdbcConnection,OdbcCommand,OdbcCommandBuilder,OdbcDataReader,OdbcConnectionStringBuilder>, IDataExchangeBridge, IDisposable
    {
        private Boolean _isAttachEvent;
        private OnRowUpdatingEventHandler _onRowUpdatingEvent;
        private OnRowUpdatedEventHandler _onRowUpdatedEvent;

        #region Override Event Handler

        /// <summary>
        /// Forwards the adapter's event args unchanged; the null check skips the call when no one
        /// has subscribed.
        /// </summary>
        private void _datAdap_RowUpdated(object sender, OdbcRowUpdatedEventArgs e)
        {
            if (this._onRowUpdatedEvent != null)
            {
                _onRowUpdatedEvent(e);
            }
        }

        private void _datAdap_RowUpdating(object sender, OdbcRowUpdatingEventArgs e)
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
            // Each key is optional and, when present, holds a byte array that is decrypted to
            // text; a missing key leaves that connection-string entry unset. Driver and Dsn use
            // the builder's typed properties, while server, database, uid and pwd are added as
            // plain keywords.
            if (tempTab.ContainsKey("Driver"))
            {
                _connStrBud.Driver = infPro.DecryptString((Byte[])tempTab["Driver"]);
            }
            if (tempTab.ContainsKey("Dsn"))
            {
                _connStrBud.Dsn = infPro.DecryptString((Byte[])tempTab["Dsn"]);
            }
            if (tempTab.ContainsKey("server"))
            {
                _connStrBud.Add("server", infPro.DecryptString((Byte[])tempTab["server"]));
            }
            if (tempTab.ContainsKey("database"))
            {
                _connStrBud.Add("database", infPro.DecryptString((Byte[])tempTab["database"]));
            }
            if (tempTab.ContainsKey("uid"))
            {
                _connStrBud.Add("uid", infPro.DecryptString((Byte[])tempTab["uid"]));
            }
            if (tempTab.ContainsKey("pwd"))
            {
                _connStrBud.Add("pwd", infPro.DecryptString((Byte[])tempTab["pwd"]));
            }
        }

        protected override void InitializeAdapter(string initQuery)
        {
            base.InitializeAdapter(initQuery);
            // The flag keeps the handlers from being attached twice if the adapter is initialized
            // again, which would fire each forwarded event once per attachment.
            if (!_isAttachEvent)
            {
                _datAdap.RowUpdating += new OdbcRowUpdatingEventHandler(_datAdap_RowUpdating);
                _datAdap.RowUpdated += new OdbcRowUpdatedEventHandler(_datAdap_RowUpdated);
                _isAttachEvent = true;
            }
        }
        protected override void InitializeCommandBuilder()
        {
            // The schema is refreshed and the adapter assigned before the base step runs, so the
            // builder works from the adapter's current select text.
            _commBud.RefreshSchema();
            _commBud.DataAdapter = _datAdap;
            //initialize command builder
            base.InitializeCommandBuilder();
        }
        #endregion
        public OdbcProvider(ConnectionManager connMgr)
            : base(new OdbcDataAdapter(), new OdbcConnection(), new OdbcCommandBuilder(), new OdbcConnectionStringBuilder())
        {
            //read connection options
            //build initialzie adapter,connection,command,commandBuilder
            InitializeConnStrBuilder(connMgr);
            _conn.ConnectionString = _connStrBud.ConnectionString;
            _conn.Open();
            _comm = _conn.CreateCommand();
            _comm.Connection = _conn;
            // The transaction begins with the provider's default isolation level as soon as the
            // object is created, so every command run through _comm belongs to it until it is
            // committed or rolled back.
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
