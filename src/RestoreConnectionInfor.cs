/*
 * Loads the stored settings of one database connection: the constructor picks a connection file
 * through a StoreFilesPath strategy and deserializes its Hashtable, which the properties then
 * expose as a whole or read for the database type. Deserialization accepts only types resolved by
 * the nested binder.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.Resources;
using System.Globalization;

namespace DxbClient
{
    class RestoreConnectionInfor
    {
        private StoreFilesPath _handleSelection;
        private ConnectionManager _connMgr;
        private Hashtable _resHash;
        private ResourceManager _resMgr;
        private String _fpath;

        public RestoreConnectionInfor(ConnectionManager connMgr)
        {
            _connMgr = connMgr;
            _resMgr = new ResourceManager(typeof(CHSDesc));
            _fpath = this.ChooseConnection();
            using (FileStream fs = new FileStream(this._fpath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new ConnectionFileBinder();
                _resHash = (Hashtable)bf.Deserialize(fs);
            }
        }

        private String ChooseConnection()
        {
            // At run time, an index with no name selects by position and a name with index -1
            // selects by name; any other mix leaves no strategy and falls through to
            // MissingSpecifySelect, which takes the file at position 0. Outside run time the
            // choice comes from application configuration.
            if (_connMgr.IsRuntime)
            {
                if (_connMgr.ConnectionIndex > -1 && _connMgr.ConnectionName == null)
                {
                    _handleSelection = new RunTimeConnectionSelect(_connMgr.ConnectionIndex);
                }
                if (_connMgr.ConnectionIndex == -1 && _connMgr.ConnectionName != null)
                {
                    _handleSelection = new RunTimeConnectionSelect(_connMgr.ConnectionName);
                }
            }
            else
            {
                _handleSelection = new ConfigFileSelect();

            }
            if (_handleSelection == null)
            {
                _handleSelection = new MissingSpecifySelect();
            }
            return _handleSelection.GetConnectionFilePath();
        }
        public Hashtable GetConnectionHashtable
        {
            get
            {
                return this._resHash;
            }
        }
        public DBConnectionType GetDatabaseType
        {
            get
            {
                if (!_resHash.ContainsKey("ConnectionType"))
                {
                    throw new InvalidOperationException(_resMgr.GetString("Exc_GetDatabaseType"));
                }
                // The stored value is cast straight to the enum, so a value of another type raises
                // InvalidCastException.
                return (DBConnectionType)_resHash["ConnectionType"];
            }
        }
        /// <summary>
        /// Fills the connection name from the file chosen and clears the index, so a later lookup
        /// by name reopens the same file.
        /// </summary>
        public ConnectionManager GetCurrentConnectionManager
        {
            get
            {
                // For example, a chosen file named Main.cis sets the name to Main.
                _connMgr.ConnectionName = Path.GetFileNameWithoutExtension(this._fpath);
                _connMgr.ConnectionIndex = -1;
                return _connMgr;
            }
        }
        ~RestoreConnectionInfor()
        {
            _resMgr.ReleaseAllResources();
        }

        //only core library types and this library's own types may be restored
        private sealed class ConnectionFileBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Throw-on-error is off, so an unresolvable name gives null and is rejected below
                // together with any type whose assembly is neither the core library nor this
                // library; the exception carries the type name.
                Type type = Type.GetType(string.Format(CultureInfo.InvariantCulture, "{0}, {1}", typeName, assemblyName), false);
                if (type == null ||
                    (type.Assembly != typeof(object).Assembly && type.Assembly != typeof(RestoreConnectionInfor).Assembly))
                {
                    throw new SerializationException(typeName);
                }
                return type;
            }
        }
    }
}
