using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using DxbClient;

// The connection folder is found from the current directory, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DxbClient.Tests
{
    /// <summary>
    /// Writes connection files as a host program does, into a new ConnSerializeFiles folder under a
    /// new current directory.
    /// </summary>
    internal sealed class ConnectionFolder
    {
        private readonly string _folder;

        public ConnectionFolder()
        {
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dxb-" + Guid.NewGuid().ToString("N"));
            _folder = System.IO.Path.Combine(root, "ConnSerializeFiles");
            Directory.CreateDirectory(_folder);
            Directory.SetCurrentDirectory(root);
        }

        public string Path
        {
            get { return _folder; }
        }

        /// <summary>
        /// Protects a value as the providers expect it: UTF-16, LocalMachine, 18 zero bytes of entropy.
        /// </summary>
        public static byte[] Protect(string value)
        {
            return ProtectedData.Protect(Encoding.Unicode.GetBytes(value), new byte[18], DataProtectionScope.LocalMachine);
        }

        public void Write(string name, Hashtable settings)
        {
            using (FileStream fs = File.Create(System.IO.Path.Combine(_folder, name + ".cis")))
            {
                new BinaryFormatter().Serialize(fs, settings);
            }
        }

        /// <summary>
        /// A connection of the given type to the local PostgreSQL through psqlODBC.
        /// </summary>
        public static Hashtable Odbc(DBConnectionType type, string database)
        {
            Hashtable settings = new Hashtable();
            settings["ConnectionType"] = type;
            settings["Driver"] = Protect("PostgreSQL Unicode");
            settings["server"] = Protect("localhost");
            settings["database"] = Protect(database);
            settings["uid"] = Protect("dxb");
            settings["pwd"] = Protect("dxb");
            return settings;
        }

        /// <summary>
        /// A new folder holding one ODBC file "pg", and a new table of that name made by the given
        /// statement with an int key "id" and a text "name".
        /// </summary>
        public static ConnectionFolder WithTable(string table)
        {
            ConnectionFolder folder = new ConnectionFolder();
            folder.Write("pg", Odbc(DBConnectionType.Odbc, "dxb"));
            DataExchangeBridge.ExecuteSql("DROP TABLE IF EXISTS " + table);
            DataExchangeBridge.ExecuteSql("CREATE TABLE " + table + " (id int PRIMARY KEY, name varchar(20))");
            DataExchangeBridge.ExecuteSql("INSERT INTO " + table + " VALUES (1, 'one'), (2, 'two')");
            return folder;
        }
    }
}
