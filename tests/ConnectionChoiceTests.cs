/*
 * Checks how DataExchangeBridge picks and reads a connection file that ConnectionFolder writes
 * into a fresh current directory. A file can be chosen by the DXBConfig setting of the
 * configuration, or by a runtime ConnectionManager's index or name. The tests also check which
 * message it fails with when the folder, file or type is missing. The theory shows that the saved
 * type alone fixes the parameter naming and the parameter class, without opening a connection. Of
 * these tests, only the runtime one reaches the local PostgreSQL server.
 */
using System;
using System.Collections;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.IO;
using Xunit;
using DxbClient;

namespace DxbClient.Tests
{
    /// <summary>
    /// How the saved connection file is found and chosen, what fails when it is not, and what the
    /// saved type decides without a server.
    /// </summary>
    public class ConnectionChoiceTests
    {
        /// <summary>
        /// A file with a type and no settings. This is enough for code that reads only the type,
        /// but not for opening a connection.
        /// </summary>
        private static Hashtable TypeOnly(DBConnectionType type)
        {
            Hashtable settings = new Hashtable();
            settings["ConnectionType"] = type;
            return settings;
        }

        [Fact]
        public void ConfigurationNamesTheFile()
        {
            ConnectionFolder folder = new ConnectionFolder();
            folder.Write("first", TypeOnly(DBConnectionType.Odbc));
            folder.Write("chosen", TypeOnly(DBConnectionType.Oracle));
            string config = Path.Combine(folder.Path, "..", "app.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"DXBConfig\" value=\"chosen\"/></appSettings></configuration>");
            // The test domain's configuration file is fixed, so a new domain is made with this
            // one. The same ApplicationBase lets it load DxbClient.
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("configured", null, setup);
            try
            {
                // The static type is read inside the new domain and handed back through SetData as
                // a string.
                domain.DoCallBack(ReadStaticType);
                // Oracle, not the Odbc type of "first", shows that the configured name chose the
                // file.
                Assert.Equal(DBConnectionType.Oracle.ToString(), domain.GetData("type"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ReadStaticType()
        {
            AppDomain.CurrentDomain.SetData("type", DataExchangeBridge.GetCurrentStaticDBType.ToString());
        }

        [Fact]
        public void RuntimeManagerChoosesByIndexOrName()
        {
            ConnectionFolder folder = new ConnectionFolder();
            folder.Write("a", TypeOnly(DBConnectionType.Odbc));
            folder.Write("b", TypeOnly(DBConnectionType.Odbc));
            // The names come from the listing itself because GetFiles promises no order. Index 1
            // is whatever file it lists second.
            string[] listing = Directory.GetFiles(folder.Path, "*.cis");
            string secondName = Path.GetFileNameWithoutExtension(listing[1]);
            // The first file names a database that does not exist, so only the second one opens.
            folder.Write(Path.GetFileNameWithoutExtension(listing[0]), ConnectionFolder.Odbc(DBConnectionType.Odbc, "nosuch"));
            folder.Write(secondName, ConnectionFolder.Odbc(DBConnectionType.Other, "dxb"));

            ConnectionManager byIndex = new ConnectionManager { IsRuntime = true, ConnectionIndex = 1 };
            using (DataExchangeBridge dxb = new DataExchangeBridge(byIndex))
            {
                Assert.Equal(DBConnectionType.Other, dxb.GetCurrentDBType);
                Assert.Equal(1, Convert.ToInt32(dxb.GetDxbInstance.ExecuteTransactionScalar("SELECT 1")));
                // The manager reports the name of the file its index picked.
                Assert.Equal(secondName, dxb.GetCurrentConnectionManager.ConnectionName);
            }
            ConnectionManager byName = new ConnectionManager { IsRuntime = true, ConnectionName = secondName };
            using (DataExchangeBridge dxb = new DataExchangeBridge(byName))
            {
                Assert.Equal(DBConnectionType.Other, dxb.GetCurrentDBType);
            }
            // Index 0 is the file naming database "nosuch", so the driver's error escapes the
            // constructor.
            Assert.Throws<OdbcException>(() => new DataExchangeBridge(new ConnectionManager { IsRuntime = true, ConnectionIndex = 0 }));
        }

        [Fact]
        public void MissingFolderFileOrTypeFails()
        {
            // The temp root holds no connection folder from these tests, and the default bridge
            // fails with this message.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Assert.Equal("Read connection key failed.",
                Assert.Throws<InvalidOperationException>(() => new DataExchangeBridge()).Message);

            ConnectionFolder folder = new ConnectionFolder();
            Assert.Equal("Save connection file failure, path not exist.",
                Assert.Throws<InvalidOperationException>(() => new DataExchangeBridge()).Message);
            folder.Write("untyped", new Hashtable());
            // No file is named "nosuch", so the runtime choice fails.
            Assert.Throws<InvalidOperationException>(() => new DataExchangeBridge(new ConnectionManager { IsRuntime = true, ConnectionName = "nosuch" }));
            // The lone file has no ConnectionType, so reading the static type fails.
            Assert.Equal("Unknown database type.",
                Assert.Throws<InvalidOperationException>(() => DataExchangeBridge.GetCurrentStaticDBType).Message);
        }

        [Fact]
        public void OracleFileWithoutDataSourceFails()
        {
            new ConnectionFolder().Write("ora", TypeOnly(DBConnectionType.Oracle));
            Assert.Equal("Not found the Data Source string.",
                Assert.Throws<InvalidOperationException>(() => new DataExchangeBridge()).Message);
        }

        /// <summary>
        /// The columns are the name given, the expected SQL placeholder, the expected parameter
        /// name and the parameter class. For example, Oracle writes ":Id" in SQL but names the
        /// parameter "Id", while the ODBC and OLE DB rows put the positional "?" in SQL and keep
        /// ":Id".
        /// </summary>
        [Theory]
        [InlineData(DBConnectionType.SqlServer, "@Id", "@Id", "@Id", typeof(SqlParameter))]
        [InlineData(DBConnectionType.Oracle, ":Id", ":Id", "Id", typeof(OracleParameter))]
        [InlineData(DBConnectionType.OleDb, ":Id", "?", ":Id", typeof(OleDbParameter))]
        [InlineData(DBConnectionType.Odbc, ":Id", "?", ":Id", typeof(OdbcParameter))]
        [InlineData(DBConnectionType.Other, ":Id", "?", ":Id", typeof(OdbcParameter))]
        public void SavedTypeDecidesParameterForm(DBConnectionType type, string name, string sqlName, string parameterName, Type parameterType)
        {
            new ConnectionFolder().Write("typed", TypeOnly(type));
            FormatParameterName format = new FormatParameterName();
            Assert.Equal(sqlName, format.BuildSqlParameterName(name));
            // The name without its prefix, "Id", gives the same placeholder, so the prefix is
            // added when it is missing.
            Assert.Equal(sqlName, format.BuildSqlParameterName(name.Substring(1)));
            Assert.Equal(parameterName, format.GetParameterName(name));
            Assert.Equal("", format.GetParameterName(null));
            // Other reaches its database through ODBC, so it gets an OdbcParameter too.
            Assert.IsType(parameterType, DataExchangeBridge.QueryParameter);
        }
    }
}
