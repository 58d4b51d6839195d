using System;
using System.Resources;
using System.Globalization;
namespace DxbClient
{
    /// <summary>
    /// Turns a bare parameter name into the form the configured database type expects, reading that
    /// type from the saved connection file.
    /// </summary>
    public sealed class FormatParameterName
    {
        private RestoreConnectionInfor _typeSel;
        private ResourceManager _resMgr;
        public FormatParameterName()
        {
            _resMgr = new ResourceManager(typeof(CHSDesc));
            _typeSel = new RestoreConnectionInfor(new ConnectionManager());
        }
        public FormatParameterName(ConnectionManager connMager)
        {
            _resMgr = new ResourceManager(typeof(CHSDesc));
            _typeSel = new RestoreConnectionInfor(connMager);
        }
        /// <summary>
        /// Builds the placeholder placed inside SQL text; for OleDb and Odbc (and Other, which goes
        /// through ODBC) every parameter is the positional "?", so names are dropped and order
        /// decides binding.
        /// </summary>
        public string BuildSqlParameterName(string parName)
        {
            // A null name yields an empty string rather than an exception.
            string results = "";
            //---------------------------------
            //if no have parameter name
            //
            if (parName == null)
            {
                return results;
            }
            switch (_typeSel.GetDatabaseType)
            {
                case DBConnectionType.SqlServer:
                    // Stripping any existing prefix first keeps the result single-prefixed, so
                    // "@Id" and "Id" both become "@Id".
                    parName = parName.Replace("@", "");
                    results = string.Format(CultureInfo.InvariantCulture, "@{0}", parName);
                    break;
                case DBConnectionType.Oracle:
                    parName = parName.Replace(":", "");
                    results = string.Format(CultureInfo.InvariantCulture, ":{0}", parName);
                    break;
                case DBConnectionType.OleDb:
                    return "?";
                case DBConnectionType.Odbc:
                case DBConnectionType.Other:
                    return "?";
                default:
                    throw new InvalidOperationException(_resMgr.GetString("Exc_BuildSqlParameterName"));
            }
            //if this method is successed
            //it should be return;
            return results;

        }
        /// <summary>
        /// Builds the ParameterName set on a parameter object; unlike the SQL text, Oracle names
        /// carry no ":" here and OleDb/Odbc/Other names pass through unchanged.
        /// </summary>
        public string GetParameterName(string parName)
        {
            string results = "";
            //---------------------------------
            //if no have parameter name
            //
            if (parName == null)
            {
                return results;
            }
            switch (_typeSel.GetDatabaseType)
            {
                case DBConnectionType.SqlServer:
                    parName = parName.Replace("@", "");
                    results = string.Format(CultureInfo.InvariantCulture, "@{0}", parName);
                    break;
                case DBConnectionType.Oracle:
                    results = parName.Replace(":", "");
                    break;
                case DBConnectionType.OleDb:
                case DBConnectionType.Odbc:
                case DBConnectionType.Other:
                    return parName;
                default:
                    throw new InvalidOperationException(_resMgr.GetString("Exc_BuildSqlParameterName"));
            }
            //if this method is successed
            //it should be return;
            return results;

        }
        /// <summary>
        /// The finalizer only releases the resource manager; this class holds nothing else to free.
        /// </summary>
        ~FormatParameterName()
        {
            _resMgr.ReleaseAllResources();
        }
    }
}
