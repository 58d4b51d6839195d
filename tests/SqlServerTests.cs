using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Xunit;
using DxbClient;

namespace DxbClient.Tests
{
    /// <summary>
    /// The SQL Server paths, on the TDS stand-in of stubs/ whose port check.sh puts in DXB_TDS_PORT.
    /// </summary>
    public class SqlServerTests
    {
        private static Hashtable SqlServer()
        {
            Hashtable settings = new Hashtable();
            settings["ConnectionType"] = DBConnectionType.SqlServer;
            settings["DataSource"] = ConnectionFolder.Protect("127.0.0.1," + Environment.GetEnvironmentVariable("DXB_TDS_PORT"));
            settings["InitialCatalog"] = ConnectionFolder.Protect("dxb");
            settings["UserID"] = ConnectionFolder.Protect("dxb");
            settings["Password"] = ConnectionFolder.Protect("dxb");
            return settings;
        }

        /// <summary>
        /// Writes the SQL Server connection, then drops and recreates the table with rows (1,
        /// 'one') and (2, 'two'), so a test starts from those two rows whatever earlier runs left.
        /// The name is pasted unquoted into the SQL, so it must be a plain identifier.
        /// </summary>
        private static void WithTable(string table)
        {
            new ConnectionFolder().Write("mssql", SqlServer());
            DataExchangeBridge.ExecuteSql("DROP TABLE IF EXISTS " + table);
            DataExchangeBridge.ExecuteSql("CREATE TABLE " + table + " (id int PRIMARY KEY, name nvarchar(20))");
            DataExchangeBridge.ExecuteSql("INSERT INTO " + table + " VALUES (1, 'one'), (2, 'two')");
        }

        [Fact]
        public void OpensTheSqlServerBridgeAndQueriesWithNamedParameters()
        {
            WithTable("ms_tab");
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                Assert.Equal(DBConnectionType.SqlServer, dxb.GetCurrentDBType);
                Assert.Contains("Initial Catalog=dxb", dxb.GetDxbInstance.GetConnectionString);
                dxb.GetDxbInstance.ExecuteTransactionSql("DELETE FROM ms_tab");
                // A failing statement reaches the caller as SqlClient's own SqlException.
                Assert.Throws<SqlException>(() => dxb.GetDxbInstance.ExecuteTransactionSql("INSERT INTO nosuch VALUES (1)"));
            }
            // GetParameterName names the SqlParameter and BuildSqlParameterName writes the
            // placeholder into the text. The two must agree for the value 2 to bind and select
            // 'two'.
            FormatParameterName format = new FormatParameterName();
            Collection<SqlParameter> parameters = new Collection<SqlParameter> { new SqlParameter(format.GetParameterName("id"), 2) };
            DataTable table = DataExchangeBridge.ExecuteDataTable("SELECT name FROM ms_tab WHERE id = " + format.BuildSqlParameterName("id"), CommandType.Text, parameters);
            Assert.Equal("two", table.Rows[0]["name"]);
        }

        [Fact]
        public void RunsAPreparedQueryAgainWithANewValue()
        {
            new ConnectionFolder().Write("mssql", SqlServer());
            DataExchangeBridge.ExecuteSql("DROP TABLE IF EXISTS crate");
            DataExchangeBridge.ExecuteSql("CREATE TABLE crate (id int PRIMARY KEY, label nvarchar(20))");
            DataExchangeBridge.ExecuteSql("INSERT INTO crate VALUES (10, 'pears'), (20, 'figs'), (30, 'dates')");
            const string query = "SELECT label FROM crate WHERE id > @lim ORDER BY id";
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                IDataExchangeBridge bridge = dxb.GetDxbInstance;
                // The parameter comes from the bridge and stays in QueryParameters, so later runs
                // only change its Value. With 15, ids 20 and 30 match, giving 2 rows.
                IDataParameter limit = bridge.CreateQueryParameter();
                limit.ParameterName = "@lim";
                limit.DbType = DbType.Int32;
                limit.Value = 15;
                bridge.QueryParameters.Add(limit);
                Assert.Equal(2, bridge.GetSingleDataTable(query).Rows.Count);
                // SqlClient prepares the text of the next run (sp_prepexec), then runs it again by
                // its handle (sp_execute).
                bridge.PrepareExecute();
                // After PrepareExecute, the same query text runs with the changed value. 25 leaves
                // only id 30 ('dates'), and 5 returns all three in id order.
                limit.Value = 25;
                DataTable first = new DataTable();
                Assert.Equal(1, bridge.FillSingleDataTable(first, query));
                limit.Value = 5;
                DataTable second = new DataTable();
                Assert.Equal(3, bridge.FillSingleDataTable(second, query));
                Assert.Equal("dates", first.Rows[0][0]);
                Assert.Equal(new object[] { "pears", "figs", "dates" }, new[] { second.Rows[0][0], second.Rows[1][0], second.Rows[2][0] });
            }
        }

        [Fact]
        public void SqlServerFileNeedsDataSourceAndCatalog()
        {
            ConnectionFolder folder = new ConnectionFolder();
            Hashtable settings = SqlServer();
            settings.Remove("InitialCatalog");
            folder.Write("mssql", settings);
            // Only the catalog is missing here, so its message appears. Once DataSource is removed
            // as well, the data source message wins, so that check runs before the catalog check.
            Assert.Equal("Not found the Initial Catalog string.", Assert.Throws<InvalidOperationException>(() => new DataExchangeBridge()).Message);
            settings.Remove("DataSource");
            folder.Write("mssql", settings);
            Assert.Equal("Not found the Data Source string.", Assert.Throws<InvalidOperationException>(() => new DataExchangeBridge()).Message);
        }

        [Fact]
        public void SavesThroughTheCommandBuilderWithRowEvents()
        {
            WithTable("ms_up");
            int updating = 0;
            int updated = 0;
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // Rows.Find below throws without a primary key, so the loaded table must carry the
                // key of ms_up. The TableName set next is the name that shows up bracketed in the
                // generated commands.
                DataTable table = dxb.GetDxbInstance.GetSingleDataTable("SELECT * FROM ms_up");
                table.TableName = "ms_up";
                table.Rows.Find(1)["name"] = "uno";
                table.Rows.Find(2).Delete();
                table.Rows.Add(3, "three");
                // The handlers are attached after the edits but before the save, so they see
                // exactly the three pending commands: one update, one delete and one insert.
                dxb.GetDxbInstance.OnRowUpdatingEvent += delegate(RowUpdatingEventArgs args) { updating++; Assert.Contains("[ms_up]", args.Command.CommandText); };
                dxb.GetDxbInstance.OnRowUpdatedEvent += delegate(RowUpdatedEventArgs args) { updated += args.RecordsAffected; };
                // Each of the three commands affects one row, so the returned total, the updating
                // count and the summed RecordsAffected are all 3.
                Assert.Equal(3, dxb.GetDxbInstance.UpdateSingleDataTable(table));
            }
            Assert.Equal(3, updating);
            Assert.Equal(3, updated);
            DataTable saved = DataExchangeBridge.ExecuteDataTable("SELECT name FROM ms_up ORDER BY id");
            // Row 2 is gone, row 1 now reads 'uno' and row 3 is new, so ordering by id gives 'uno'
            // then 'three'.
            Assert.Equal(new object[] { "uno", "three" }, new[] { saved.Rows[0][0], saved.Rows[1][0] });
        }

        [Fact]
        public void ReturnsTheXmlTheStatementGives()
        {
            WithTable("ms_xml");
            // FOR XML RAW returns bare row elements with no root, and the method returns that text
            // as the server produced it. ROOT('rows') in the next query wraps the AUTO output.
            Assert.Equal("<row id=\"1\" name=\"one\" /><row id=\"2\" name=\"two\" />",
                DataExchangeBridge.SqlServerXmlQuery("SELECT id, name FROM ms_xml ORDER BY id FOR XML RAW"));
            Assert.Equal("<rows><ms_xml id=\"2\" /></rows>",
                DataExchangeBridge.SqlServerXmlQuery("SELECT id FROM ms_xml WHERE id = 2 FOR XML AUTO, ROOT('rows')"));
            // Writing an ODBC connection makes the bridge target a non-SQL Server system, so the
            // XML helper refuses before running anything.
            new ConnectionFolder().Write("pg", ConnectionFolder.Odbc(DBConnectionType.Odbc, "dxb"));
            Assert.Equal("SqlServer database management system only.",
                Assert.Throws<InvalidOperationException>(() => DataExchangeBridge.SqlServerXmlQuery("SELECT 1")).Message);
        }

        [Fact]
        public void BulkCopyWritesRows()
        {
            WithTable("ms_bulk");
            DataTable rows = new DataTable();
            rows.Columns.Add("id", typeof(int));
            rows.Columns.Add("name", typeof(string));
            rows.Rows.Add(3, "three");
            // The null name arrives on the server as NULL. With no column mappings, SqlBulkCopy
            // matches columns by ordinal, so id and name must keep the table's order.
            rows.Rows.Add(4, null);
            using (SqlBulkCopy copy = DataExchangeBridge.CreateSqlBulkCopy(SqlBulkCopyOptions.Default))
            {
                copy.DestinationTableName = "ms_bulk";
                copy.WriteToServer(rows);
            }
            // 2 seeded rows plus 2 copied rows gives 4.
            Assert.Equal(4, DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM ms_bulk"));
            Assert.Equal(DBNull.Value, DataExchangeBridge.ExecuteScalar("SELECT name FROM ms_bulk WHERE id = 4"));
        }
    }
}
