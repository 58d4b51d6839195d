/*
 * Runs the bridge against the local PostgreSQL database "dxb" through psqlODBC. Each test uses a
 * fresh folder with one ODBC file and a table from ConnectionFolder.WithTable. The static helpers
 * of DataExchangeBridge are checked along with the instance bridge from GetDxbInstance, which is
 * used inside using blocks. The transaction tests show three things: a bridge's work is kept when
 * the bridge is disposed unless TransactionRollback runs first, a failing statement undoes the
 * work before it, and setting the isolation level commits what came before.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Xunit;
using DxbClient;

namespace DxbClient.Tests
{
    /// <summary>
    /// What the bridge does through ODBC on the local PostgreSQL.
    /// </summary>
    public class OdbcBridgeTests
    {
        /// <summary>
        /// The name is only a label. ODBC binds parameters by position to each "?" in the
        /// statement.
        /// </summary>
        private static Collection<OdbcParameter> Parameters(object value)
        {
            return new Collection<OdbcParameter> { new OdbcParameter("id", value) };
        }

        [Fact]
        public void OpensTheBridgeOfTheSavedType()
        {
            ConnectionFolder folder = new ConnectionFolder();
            folder.Write("pg", ConnectionFolder.Odbc(DBConnectionType.Other, "dxb"));
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                Assert.Equal(DBConnectionType.Other, dxb.GetCurrentDBType);
                // The decrypted driver name appears in the connection string.
                Assert.Contains("PostgreSQL Unicode", dxb.GetDxbInstance.GetConnectionString);
                Assert.Equal(1, Convert.ToInt32(dxb.GetDxbInstance.ExecuteTransactionScalar("SELECT 1")));
            }
            // These static reads work after the bridge is disposed and use the same lone file
            // "pg".
            Assert.Equal(DBConnectionType.Other, DataExchangeBridge.GetCurrentStaticDBType);
            Assert.Equal("pg", DataExchangeBridge.GetDefaultConnectionManager.ConnectionName);
        }

        [Fact]
        public void QueriesIntoTables()
        {
            ConnectionFolder.WithTable("q_tab");
            DataTable table = DataExchangeBridge.ExecuteDataTable("SELECT * FROM q_tab ORDER BY id");
            Assert.Equal(new object[] { 1, "one" }, table.Rows[0].ItemArray);
            // The filled table carries the database key, which the Rows.Find calls of
            // SavesAChangedTableBack rely on.
            Assert.Equal("id", table.PrimaryKey[0].ColumnName);
            Assert.Equal(2, DataExchangeBridge.FillDataTable("SELECT * FROM q_tab").Rows.Count);
            DataTable byId = DataExchangeBridge.ExecuteDataTable("SELECT name FROM q_tab WHERE id = ?", CommandType.Text, Parameters(2));
            Assert.Equal("two", byId.Rows[0]["name"]);
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                DataTable toFill = new DataTable();
                Assert.Equal(2, dxb.GetDxbInstance.FillSingleDataTable(toFill, "SELECT * FROM q_tab"));
                // An empty query fills nothing and returns 0. A null one gives no table at all.
                Assert.Equal(0, dxb.GetDxbInstance.FillSingleDataTable(toFill, ""));
                Assert.Null(dxb.GetDxbInstance.GetSingleDataTable(null));
            }
        }

        [Fact]
        public void FillErrorHandlerSwallowsTheError()
        {
            ConnectionFolder.WithTable("fe_tab");
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // Without an OnFillErrorEvent handler, a bad column name throws.
                Assert.Throws<OdbcException>(() => dxb.GetDxbInstance.GetSingleDataTable("SELECT nosuch FROM fe_tab"));
            }
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                Exception told = null;
                dxb.GetDxbInstance.OnFillErrorEvent += delegate(FillErrorEventArgs args) { told = args.Errors; };
                // A value too large for Decimal fails as its row is loaded.
                DataTable table = dxb.GetDxbInstance.GetSingleDataTable("SELECT 1e40::numeric AS n");
                // The row that failed to load is left out, and the handler receives its exception
                // instead of it being thrown.
                Assert.Equal(0, table.Rows.Count);
                Assert.IsType<OverflowException>(told);
                // An error from the database never reaches the handler, so it is passed on.
                Assert.Throws<OdbcException>(() => dxb.GetDxbInstance.GetSingleDataTable("SELECT nosuch FROM fe_tab"));
            }
        }

        [Fact]
        public void FillsSeveralQueriesIntoOneDataSet()
        {
            ConnectionFolder.WithTable("ds_tab");
            // Each query gets its own table, named Table1, Table2 and so on in query order.
            DataSet set = DataExchangeBridge.ExecuteDataSet(new[] { "SELECT * FROM ds_tab", "SELECT name FROM ds_tab WHERE id = 2" });
            Assert.Equal(2, set.Tables["Table1"].Rows.Count);
            Assert.Equal("two", set.Tables["Table2"].Rows[0]["name"]);
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                DataSet named = new DataSet();
                Assert.Equal(2, dxb.GetDxbInstance.FillDataSet(named, "rows", "SELECT * FROM ds_tab"));
                Assert.Equal(2, named.Tables["rows"].Rows.Count);
            }
        }

        [Fact]
        public void ExecutesStatementsAndScalars()
        {
            ConnectionFolder.WithTable("ex_tab");
            Assert.Equal(1, DataExchangeBridge.ExecuteSql("INSERT INTO ex_tab VALUES (3, 'three')"));
            Assert.Equal(1, DataExchangeBridge.ExecuteSql("DELETE FROM ex_tab WHERE id = ?", CommandType.Text, Parameters(1)));
            Assert.Equal(0, DataExchangeBridge.ExecuteSql(""));
            // After inserting 3 and deleting 1, ids 2 and 3 remain. count(*) is bigint in
            // PostgreSQL, so the result is compared as Int64.
            Assert.Equal(2L, Convert.ToInt64(DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM ex_tab")));
            Assert.Equal("three", DataExchangeBridge.ExecuteScalar("SELECT name FROM ex_tab WHERE id = ?", CommandType.Text, Parameters(3)));
            Assert.Null(DataExchangeBridge.ExecuteScalar(null));
        }

        [Fact]
        public void ReadsThroughAReaderThatOwnsItsConnection()
        {
            ConnectionFolder.WithTable("rd_tab");
            // The reader comes back open and is left to the caller, who must dispose or close it.
            using (IDataReader reader = DataExchangeBridge.ExecuteDataReader("SELECT name FROM rd_tab ORDER BY id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("one", reader.GetString(0));
            }
            IDataReader byId = DataExchangeBridge.ExecuteDataReader("SELECT name FROM rd_tab WHERE id = ?", CommandType.Text, Parameters(2));
            Assert.True(byId.Read());
            Assert.Equal("two", byId.GetString(0));
            byId.Close();
            Assert.True(byId.IsClosed);
            // An empty statement returns no reader.
            Assert.Null(DataExchangeBridge.ExecuteDataReader(""));
        }

        [Fact]
        public void SavesAChangedTableBack()
        {
            ConnectionFolder.WithTable("up_tab");
            DataTable table = DataExchangeBridge.ExecuteDataTable("SELECT * FROM up_tab");
            table.Rows.Find(1)["name"] = "uno";
            table.Rows.Find(2).Delete();
            table.Rows.Add(3, "three");
            // 3 is one update (id 1), one delete (id 2) and one insert (id 3), which leaves ids 1
            // and 3.
            Assert.Equal(3, DataExchangeBridge.UpdateSingleDataTable(table, "SELECT * FROM up_tab"));
            Assert.Equal("uno", DataExchangeBridge.ExecuteScalar("SELECT name FROM up_tab WHERE id = 1"));
            Assert.Equal(2L, Convert.ToInt64(DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM up_tab")));

            DataTable byId = DataExchangeBridge.ExecuteDataTable("SELECT * FROM up_tab WHERE id = ?", CommandType.Text, Parameters(3));
            byId.Rows[0]["name"] = "tres";
            // The select with its parameter also serves to build the update commands. One row
            // changed.
            Assert.Equal(1, DataExchangeBridge.UpdateSingleDataTable(byId, "SELECT * FROM up_tab WHERE id = ?", CommandType.Text, Parameters(3)));
            Assert.Equal("tres", DataExchangeBridge.ExecuteScalar("SELECT name FROM up_tab WHERE id = 3"));
            // The last save accepted the table's changes, so nothing is left to send.
            Assert.Equal(0, DataExchangeBridge.UpdateSingleDataTable(byId, "SELECT * FROM up_tab"));
        }

        [Fact]
        public void SavesATableByItsNameAndRaisesRowEvents()
        {
            ConnectionFolder.WithTable("ev_tab");
            DataTable table = DataExchangeBridge.ExecuteDataTable("SELECT * FROM ev_tab");
            // The one-argument UpdateSingleDataTable saves to the database table of the same name,
            // so the DataTable is named after it.
            table.TableName = "ev_tab";
            table.Rows.Find(2)["name"] = "dos";
            int updating = 0;
            int updated = 0;
            // A new bridge has run no query yet when it saves the table.
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // One row changed, so each event fires once, as an update.
                dxb.GetDxbInstance.OnRowUpdatingEvent += delegate(RowUpdatingEventArgs args) { updating++; Assert.Equal(StatementType.Update, args.StatementType); };
                dxb.GetDxbInstance.OnRowUpdatedEvent += delegate(RowUpdatedEventArgs args) { updated += args.RecordsAffected; };
                // The save runs in this bridge's transaction, which ends with the using block. The
                // check below sees the change.
                Assert.Equal(1, dxb.GetDxbInstance.UpdateSingleDataTable(table));
            }
            Assert.Equal(1, updating);
            Assert.Equal(1, updated);
            Assert.Equal("dos", DataExchangeBridge.ExecuteScalar("SELECT name FROM ev_tab WHERE id = 2"));
        }

        [Fact]
        public void FillsSchemas()
        {
            ConnectionFolder.WithTable("sc_tab");
            // Only the columns are read: there are no rows, and id maps to int.
            DataTable schema = DataExchangeBridge.ExecuteFillSchema(new DataTable(), "SELECT * FROM sc_tab");
            Assert.Equal(0, schema.Rows.Count);
            Assert.Equal(typeof(int), schema.Columns["id"].DataType);
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                DataSet set = new DataSet();
                DataTable[] tables = dxb.GetDxbInstance.TransactionFillSchema(set, new[] { "SELECT id FROM sc_tab", "SELECT name FROM sc_tab" });
                Assert.Equal(new[] { "Table1", "Table2" }, Array.ConvertAll(tables, t => t.TableName));
                Assert.Equal("name", set.Tables["Table2"].Columns[0].ColumnName);
                // The alias becomes the table name in place of TableN.
                Assert.Equal("aliased", dxb.GetDxbInstance.TransactionFillSchema(set, "SELECT id FROM sc_tab", "aliased")[0].TableName);
            }
        }

        [Fact]
        public void WorkOfOneBridgeIsOneTransaction()
        {
            ConnectionFolder.WithTable("tx_tab");
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                dxb.GetDxbInstance.ExecuteTransactionSql("DELETE FROM tx_tab");
                // The rollback undoes the delete, so both rows remain below.
                dxb.GetDxbInstance.TransactionRollback();
            }
            Assert.Equal(2L, Convert.ToInt64(DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM tx_tab")));
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                // There is no commit call, yet disposing the bridge keeps this delete, so one row
                // remains.
                dxb.GetDxbInstance.ExecuteTransactionSql("DELETE FROM tx_tab WHERE id = 1");
            }
            Assert.Equal(1L, Convert.ToInt64(DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM tx_tab")));
        }

        [Fact]
        public void FailingStatementRollsBackTheWorkBeforeIt()
        {
            ConnectionFolder.WithTable("fs_tab");
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                dxb.GetDxbInstance.ExecuteTransactionSql("DELETE FROM fs_tab");
                // The failing insert also undoes the delete before it, so both rows are still
                // there below.
                Assert.Throws<OdbcException>(() => dxb.GetDxbInstance.ExecuteTransactionSql("INSERT INTO nosuch VALUES (1)"));
            }
            Assert.Equal(2L, Convert.ToInt64(DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM fs_tab")));
        }

        [Fact]
        public void IsolationLevelCommitsAndBeginsAnew()
        {
            ConnectionFolder.WithTable("il_tab");
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                dxb.GetDxbInstance.ExecuteTransactionSql("DELETE FROM il_tab WHERE id = 1");
                // Setting the level commits the delete of id 1 and starts a new transaction. The
                // rollback then ends that transaction and brings back only id 2, so "two" is the
                // one row left.
                dxb.GetDxbInstance.TransactionIsolationLevel = IsolationLevel.Serializable;
                Assert.Equal(IsolationLevel.Serializable, dxb.GetDxbInstance.TransactionIsolationLevel);
                dxb.GetDxbInstance.ExecuteTransactionSql("DELETE FROM il_tab WHERE id = 2");
                dxb.GetDxbInstance.TransactionRollback();
            }
            Assert.Equal("two", DataExchangeBridge.ExecuteScalar("SELECT name FROM il_tab"));
        }

        [Fact]
        public void RunsACommandWithItsOwnParameters()
        {
            ConnectionFolder.WithTable("pa_tab");
            // The static parameter follows the saved ODBC type.
            Assert.IsType<OdbcParameter>(DataExchangeBridge.QueryParameter);
            using (DataExchangeBridge dxb = new DataExchangeBridge())
            {
                IDataExchangeBridge bridge = dxb.GetDxbInstance;
                FormatParameterName format = new FormatParameterName();
                // BuildSqlParameterName yields "?" for ODBC, so the statement ends in "id = ?" and
                // binds this parameter by position.
                IDataParameter id = bridge.CreateQueryParameter();
                id.ParameterName = format.GetParameterName("id");
                id.Value = 2;
                bridge.QueryParameters.Add(id);
                bridge.CommandTypeSetting = CommandType.Text;
                // Prepared after the parameter and the command type are set.
                bridge.PrepareExecute();
                Assert.Equal("two", bridge.ExecuteTransactionScalar("SELECT name FROM pa_tab WHERE id = " + format.BuildSqlParameterName("id")));
                // Cancelling after the scalar has finished does not throw.
                bridge.CancelExecute();
            }
        }
    }
}
