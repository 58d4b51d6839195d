using System;
using System.Data;
using System.Globalization;

namespace DxbClient
{
    /// <summary>
    /// The bridge a program gets from DataExchangeBridge.GetDxbInstance: one connection and one
    /// transaction to the database of the saved connection file, whatever its type.
    /// </summary>
    public interface IDataExchangeBridge : IDisposable
    {
        /// <summary>
        /// The isolation level of the current transaction; setting it commits the work done so far
        /// and begins a new transaction at that level.
        /// </summary>
        IsolationLevel TransactionIsolationLevel { get; set; }

        /// <summary>
        /// The parameters of the command.
        /// </summary>
        IDataParameterCollection QueryParameters { get; }

        /// <summary>
        /// How the command text is read.
        /// </summary>
        CommandType CommandTypeSetting { get; set; }

        /// <summary>
        /// The behaviour of the readers the bridge executes.
        /// </summary>
        CommandBehavior CommandBehaviorSetting { get; set; }

        /// <summary>
        /// The schema format TransactionFillSchema reads.
        /// </summary>
        SchemaType FillSchemaType { get; set; }

        /// <summary>
        /// The locale of the tables the bridge creates.
        /// </summary>
        CultureInfo DataCulture { get; set; }

        /// <summary>
        /// The connection string of the bridge.
        /// </summary>
        string GetConnectionString { get; }

        /// <summary>
        /// Fills a new table with the result of a query; null for an empty query.
        /// </summary>
        DataTable GetSingleDataTable(string queryStr);

        /// <summary>
        /// Fills the given table with the result of a query and returns the rows filled.
        /// </summary>
        int FillSingleDataTable(DataTable tabToFill, string queryStr);

        /// <summary>
        /// Fills a query's result into the data set under the given table name.
        /// </summary>
        int FillDataSet(DataSet dsToFill, string tabName, string queryStr);

        /// <summary>
        /// Fills each query's result into its own table of the data set.
        /// </summary>
        int FillDataSet(DataSet dsToFill, string[] queryStrs);

        /// <summary>
        /// Saves the changes of a table back to the database table of the same name.
        /// </summary>
        int UpdateSingleDataTable(DataTable changedTable);

        /// <summary>
        /// Saves the changes of a table through the commands built from a select statement.
        /// </summary>
        int UpdateTransactionDataTable(DataTable changedDT, string sqlStr);

        /// <summary>
        /// Executes a statement and returns the rows affected.
        /// </summary>
        int ExecuteTransactionSql(string sqlStr);

        /// <summary>
        /// Executes a statement and returns the first column of the first row.
        /// </summary>
        object ExecuteTransactionScalar(string sqlStr);

        /// <summary>
        /// Executes a statement and returns a reader over its rows.
        /// </summary>
        IDataReader ExecuteTransactionDataReader(string sqlStr);

        /// <summary>
        /// Reads the schema of a statement into a table.
        /// </summary>
        DataTable TransactionFillSchema(DataTable datTab, string sqlStr);

        /// <summary>
        /// Reads the schema of each statement into the data set.
        /// </summary>
        DataTable[] TransactionFillSchema(DataSet datSet, string[] sqlStr);

        /// <summary>
        /// Reads the schema of a statement into the data set under the given table name.
        /// </summary>
        DataTable[] TransactionFillSchema(DataSet datSet, string sqlStr, string aliasName);

        /// <summary>
        /// Prepares the command.
        /// </summary>
        void PrepareExecute();

        /// <summary>
        /// Tries to cancel the command.
        /// </summary>
        void CancelExecute();

        /// <summary>
        /// Creates a parameter of the bridge's database type.
        /// </summary>
        IDataParameter CreateQueryParameter();

        /// <summary>
        /// Commits the transaction and closes the connection.
        /// </summary>
        void TransactionCommit();

        /// <summary>
        /// Rolls the transaction back and closes the connection.
        /// </summary>
        void TransactionRollback();

        /// <summary>
        /// Raised when a fill meets an error in a row; with a handler that error is not thrown.
        /// </summary>
        event OnFillErrorEventHandler OnFillErrorEvent;

        /// <summary>
        /// Raised before each row is saved.
        /// </summary>
        event OnRowUpdatingEventHandler OnRowUpdatingEvent;

        /// <summary>
        /// Raised after each row is saved.
        /// </summary>
        event OnRowUpdatedEventHandler OnRowUpdatedEvent;
    }
}
