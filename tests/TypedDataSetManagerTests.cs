/*
 * Tests TypedDataSetManager filling a typed DataSet from the database and saving its changes back.
 * ShopSet stands in for a generated set with one keyed table, tm_items. ConnectionFolder.WithTable
 * gives that table the rows 1 'one' and 2 'two'. Each manager lives for one using block; pending
 * changes stay in the set, so one manager can load and a later one can save. Stored queries ride
 * in the set's ExtendedProperties under QueryObjectKey.
 */
using System;
using System.Collections;
using System.Data;
using Xunit;
using DxbClient;
using DxbClient.DataExchangeBridgeExtension;

namespace DxbClient.Tests
{
    /// <summary>
    /// Loading and saving a typed data set through TypedDataSetManager.
    /// </summary>
    public class TypedDataSetManagerTests
    {
        /// <summary>
        /// A typed data set with one keyed table, as a generated one would have.
        /// </summary>
        public class ShopSet : DataSet
        {
            /// <summary>
            /// The primary key on id lets the tests use Rows.Find, and it makes the rows
            /// identifiable by key.
            /// </summary>
            public ShopSet()
            {
                DataTable items = Tables.Add("tm_items");
                items.Columns.Add("id", typeof(int));
                items.Columns.Add("name", typeof(string));
                items.PrimaryKey = new[] { items.Columns["id"] };
            }
        }

        [Fact]
        public void LoadsAndSavesEachTable()
        {
            ConnectionFolder.WithTable("tm_items");
            ShopSet set = new ShopSet();
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                // BindData returns the rows loaded, which are the 2 seeded rows.
                Assert.Equal(2, manager.BindData());
                set.Tables["tm_items"].Rows.Find(1)["name"] = "uno";
                set.Tables["tm_items"].Rows.Add(3, "three");
            }
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                // One modified row plus one added row gives 2. The edits were made under the first
                // manager, but they are saved by this one.
                Assert.Equal(2, manager.UpdateData());
            }
            // Once saved, the new row is no longer Added, so a later save will not insert it
            // again.
            Assert.Equal(DataRowState.Unchanged, set.Tables["tm_items"].Rows.Find(3).RowState);
            Assert.Equal("uno", DataExchangeBridge.ExecuteScalar("SELECT name FROM tm_items WHERE id = 1"));
            // Convert.ToInt64 keeps the check independent of the integer type the provider returns
            // for count(*).
            Assert.Equal(3L, Convert.ToInt64(DataExchangeBridge.ExecuteScalar("SELECT count(*) FROM tm_items")));
        }

        [Fact]
        public void SavesAFreshSetWithItsKeyGivenThenLoadsEveryRow()
        {
            ConnectionFolder.WithTable("tm_items");
            ShopSet set = new ShopSet();
            set.Tables["tm_items"].Rows.Add(3, "three");
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                // The key column and value for tm_items are given before a set holding only the
                // added row 3 is saved, which returns 1.
                manager.WhenTable("tm_items", "id", 3);
                Assert.Equal(1, manager.UpdateData());
            }
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                // Loading afterwards returns 3: the two seeded rows plus the row just saved.
                Assert.Equal(3, manager.BindData());
            }
        }

        [Fact]
        public void LoadsTheStoredQueriesWithTheirParameters()
        {
            ConnectionFolder.WithTable("tm_items");
            ShopSet set = new ShopSet();
            SqlQueryString queries = new SqlQueryString();
            // The ? placeholder takes the value given through WhenTable, so id 2 loads the single
            // row 'two'.
            queries.SqlStrings.Add("tm_items", "SELECT * FROM tm_items WHERE id = ?");
            set.ExtendedProperties[TypedDataSetManager<ShopSet>.QueryObjectKey] = queries;
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                manager.WhenTable("tm_items", "id", 2);
                Assert.Equal(1, manager.BindData());
            }
            Assert.Equal("two", set.Tables["tm_items"].Rows[0]["name"]);
        }

        [Fact]
        public void QueryForATableTheSetLacksFails()
        {
            ConnectionFolder.WithTable("tm_items");
            ShopSet set = new ShopSet();
            SqlQueryString queries = new SqlQueryString();
            // The query is keyed by a table name ShopSet does not have, so BindData fails with
            // this message instead of loading anything.
            queries.SqlStrings.Add("tm_missing", "SELECT * FROM tm_items");
            set.ExtendedProperties[TypedDataSetManager<ShopSet>.QueryObjectKey] = queries;
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                Assert.Equal("Can't found entity data table.", Assert.Throws<NullReferenceException>(() => manager.BindData()).Message);
            }
        }

        [Fact]
        public void SwitchingTheManagerReadsAnotherConnection()
        {
            // The "other" connection points at a separate database, which gets its own tm_items
            // holding only row 7.
            ConnectionFolder folder = ConnectionFolder.WithTable("tm_items");
            folder.Write("other", ConnectionFolder.Odbc(DBConnectionType.Other, "dxb2"));
            ConnectionManager other = new ConnectionManager { IsRuntime = true, ConnectionName = "other" };
            using (DataExchangeBridge dxb = new DataExchangeBridge(other))
            {
                dxb.GetDxbInstance.ExecuteTransactionSql("DROP TABLE IF EXISTS tm_items");
                dxb.GetDxbInstance.ExecuteTransactionSql("CREATE TABLE tm_items (id int PRIMARY KEY, name varchar(20))");
                dxb.GetDxbInstance.ExecuteTransactionSql("INSERT INTO tm_items VALUES (7, 'seven')");
            }
            ShopSet set = new ShopSet();
            using (TypedDataSetManager<ShopSet> manager = new TypedDataSetManager<ShopSet>(set))
            {
                // Assigning the manager before BindData sends the load to "other", so it returns 1
                // row, 'seven', not the 2 seeded rows.
                manager.ConnectionManager = other;
                Assert.Equal(1, manager.BindData());
            }
            Assert.Equal("seven", set.Tables["tm_items"].Rows[0]["name"]);
        }
    }
}
