namespace DxbClient
{
    /// <summary>
    /// The database type a saved connection file holds under "ConnectionType"; it picks the provider.
    /// </summary>
    public enum DBConnectionType
    {
        /// <summary>
        /// SQL Server, through System.Data.SqlClient.
        /// </summary>
        SqlServer,
        /// <summary>
        /// Oracle, through System.Data.OracleClient.
        /// </summary>
        Oracle,
        /// <summary>
        /// OLE DB, through System.Data.OleDb.
        /// </summary>
        OleDb,
        /// <summary>
        /// ODBC, through System.Data.Odbc.
        /// </summary>
        Odbc,
        /// <summary>
        /// Any other database, reached through ODBC.
        /// </summary>
        Other
    }
}
