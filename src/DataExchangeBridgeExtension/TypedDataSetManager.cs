using System;
using System.Data;
using System.Resources;
using System.Globalization;
using System.Collections;
using System.Collections.Specialized;

namespace DxbClient.DataExchangeBridgeExtension
{
    /// <summary>
    /// Loads and saves a typed data set table by table; the queries and parameters live in the data
    /// set's extended properties so a later manager on the same data set reuses them.
    /// </summary>
    public class TypedDataSetManager<TDataEntity> : IDisposable where TDataEntity : DataSet
    {
        #region Private Fields
        private TDataEntity _datEntity;
        private SqlQueryString _queryStr;
        private IDataExchangeBridge _IBridge;
        private FormatParameterName _parName;
        private ConnectionManager _connMgr;
        private ResourceManager _resMgr;
        private static string _queryObjectKey = "$SqlQueryString$";
        #endregion

        #region Public Properties

        public ConnectionManager ConnectionManager
        {
            get
            {
                return _connMgr;
            }
            // Commits pending work on the old connection and releases the old bridge before
            // switching, then rebuilds the bridge and the name formatter for the new settings.
            set
            {
                this._connMgr = value;
                this._IBridge.TransactionCommit();
                this._IBridge.Dispose();
                //reference to another database object
                DataExchangeBridge dxb = new DataExchangeBridge(this._connMgr);
                this._IBridge = dxb.GetDxbInstance;
                this._parName = new FormatParameterName(this._connMgr);
            }
        }

        /// <summary>
        /// The SqlQueryString Key
        /// </summary>
        /// <remarks>Has a default value, which can be changed; null or empty values are ignored.
        /// </remarks>
        public static String QueryObjectKey
        {
            get
            {
                return _queryObjectKey;
            }
            // Changing the key affects only managers created afterward; existing data sets keep
            // their entries under the old key.
            set
            {
                //if no null,then set value
                if (!string.IsNullOrEmpty(value))
                {
                    _queryObjectKey = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Reuses a SqlQueryString already stored on the data set, otherwise stores a new empty one
        /// so queries added later persist with the data set.
        /// </summary>
        public TypedDataSetManager(TDataEntity entity)
        {
            this._datEntity = entity;
            //check datatable Extend App setting
            if (this._datEntity.ExtendedProperties.ContainsKey(_queryObjectKey) &&
                this._datEntity.ExtendedProperties[_queryObjectKey] is SqlQueryString)
            {
                this._queryStr = (SqlQueryString)this._datEntity.ExtendedProperties[_queryObjectKey];

            }
            else//mearn need to reset app setting
            {
                this._queryStr = new SqlQueryString();
                this._datEntity.ExtendedProperties[_queryObjectKey] = this._queryStr;
            }
            //new data exchange bridge
            DataExchangeBridge dxb = new DataExchangeBridge();
            this._IBridge = dxb.GetDxbInstance;
            this._parName = new FormatParameterName();
        }
        /// <summary>
        /// Set query where condition
        /// </summary>
        /// <param name="tabName">table name</param>
        private void SetQueryParams(string tabName)
        {
            // With no stored parameters, the bridge keeps its previous parameter list untouched.
            if (_queryStr.QueryParameters.Count == 0)
            {
                return;
            }
            //---------------------------------
            //clear the old parameter
            _IBridge.QueryParameters.Clear();
            //---------------------------------
            //parameter name and value item
            String paramName;
            IDataParameter param;
            //---------------------------------
            //set the query parameter of each
            IDictionaryEnumerator paramItem = _queryStr.QueryParameters.GetEnumerator();
            while (paramItem.MoveNext())
            {
                //---------------------------------
                //execpt the table name mismatch elements
                String _key = paramItem.Key.ToString();
                // Keys have the form "Table.Param"; only those for this table are bound, e.g.
                // "Orders.Id" binds Id when tabName is "Orders".
                if (string.IsNullOrEmpty(_key) || !_key.StartsWith(tabName + ".", StringComparison.Ordinal))
                {
                    continue;
                }
                // The text after the table name and its dot is the parameter name, so a table name
                // such as "dbo.Orders" is not taken for part of it.
                paramName = _key.Substring(tabName.Length + 1);
                param = this._IBridge.CreateQueryParameter();
                param.ParameterName = this._parName.GetParameterName(paramName);
                param.Value = paramItem.Value;
                _IBridge.QueryParameters.Add(param);
            }
        }
        /// <summary>
        /// Default Binding data
        /// </summary>
        /// <remarks>SELECT * FROM TABLENAME</remarks>
        private void DefaultBindingSQL()
        {
            // Defaults are added only when no query exists at all; one configured table means
            // others get no query.
            if (this._queryStr.SqlStrings.Count > 0)
            {
                return;
            }
            foreach (DataTable tab in this._datEntity.Tables)
            {
                this._queryStr.SqlStrings.Add(
                    tab.TableName,
                    string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0}", tab.TableName));
            }
        }
        /// <summary>
        /// Default Update data
        /// </summary>
        /// <remarks>SELECT * FROM TABLE WHERE PK = @PK</remarks>
        private void DefaultUpdateSQL()
        {
            // Like DefaultBindingSQL, defaults apply only when the query list is empty. Tables
            // without a primary key are skipped, and only the first key column is used.
            if (this._queryStr.SqlStrings.Count > 0)
            {
                return;
            }
            //---------------------------------
            //Basic query string
            const string keyQuerySql = "SELECT * FROM {0} WHERE {1} = {2}";
            const string tableQuerySql = "SELECT * FROM {0}";
            bool hasKeyParameter;
            //---------------------------------
            //iterator all of the datatable
            foreach (DataTable tab in this._datEntity.Tables)
            {
                //---------------------------------
                if (tab.PrimaryKey.Length == 0)
                {
                    continue;
                }
                hasKeyParameter = false;
                //---------------------------------
                //add new query parameter
                //filter primary key column data type
                #region Filter

                //---------------------------------
                //int
                //decimal
                //float
                //double
                if (tab.PrimaryKey[0].DataType == typeof(Int32) |
                     tab.PrimaryKey[0].DataType == typeof(Decimal) |
                     tab.PrimaryKey[0].DataType == typeof(Single) |
                     tab.PrimaryKey[0].DataType == typeof(Double))
                {
                    // The parameter values are placeholders; the select only supplies the schema
                    // the adapter needs for generated update commands.
                    _queryStr.AddParameter(tab.TableName, tab.PrimaryKey[0].ColumnName, 0);
                    hasKeyParameter = true;
                }
                //---------------------------------
                //string
                //char
                if (tab.PrimaryKey[0].DataType == typeof(String) |
                    tab.PrimaryKey[0].DataType == typeof(Char))
                {
                    _queryStr.AddParameter(tab.TableName, tab.PrimaryKey[0].ColumnName, "*");
                    hasKeyParameter = true;
                }
                //---------------------------------
                //datatime
                if (tab.PrimaryKey[0].DataType == typeof(DateTime))
                {
                    _queryStr.AddParameter(tab.TableName, tab.PrimaryKey[0].ColumnName, DateTime.Now);
                    hasKeyParameter = true;
                }
                //---------------------------------
                //bool
                if (tab.PrimaryKey[0].DataType == typeof(Boolean))
                {
                    _queryStr.AddParameter(tab.TableName, tab.PrimaryKey[0].ColumnName, false);
                    hasKeyParameter = true;
                }
                //---------------------------------
                //timespan
                if (tab.PrimaryKey[0].DataType == typeof(TimeSpan))
                {
                    _queryStr.AddParameter(tab.TableName, tab.PrimaryKey[0].ColumnName, TimeSpan.MinValue);
                    hasKeyParameter = true;
                }
                //---------------------------------
                //byte
                if (tab.PrimaryKey[0].DataType == typeof(Byte))
                {
                    _queryStr.AddParameter(tab.TableName, tab.PrimaryKey[0].ColumnName, 0);
                    hasKeyParameter = true;
                }

                #endregion

                //---------------------------------
                //Add Default Query Statement
                this._queryStr.SqlStrings.Add(
                                    tab.TableName,
                                    string.Format(CultureInfo.InvariantCulture,
                                        (hasKeyParameter ? keyQuerySql : tableQuerySql),
                                        tab.TableName,
                                        tab.PrimaryKey[0].ColumnName,
                                        _parName.BuildSqlParameterName(tab.PrimaryKey[0].ColumnName)));
            }
        }
        /// <summary>
        /// You can set where conditions and based on selected data table
        /// </summary>
        /// <param name="tabName">data table name</param>
        /// <param name="paramName">parameter name</param>
        /// <param name="paramValue">parameter value</param>
        public void WhenTable(String tabName, String paramName, Object paramValue)
        {
            // Adding the same table and parameter twice throws, because the underlying Hashtable
            // rejects duplicate keys.
            _queryStr.AddParameter(tabName, paramName, paramValue);

        }
        /// <summary>
        /// Bind Data
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// try to fill data In a RDBMS
        /// </remarks>
        /// <exception cref="System.NullReferenceException">
        /// When the query string key does not entity match the system will throw an exception
        /// </exception>
        public Int32 BindData()
        {
            Int32 affectedRows = 0;
            //set default query sql string
            this.DefaultBindingSQL();
            try
            {
                this._datEntity.EnforceConstraints = false;
                foreach (String tabItem in this._queryStr.SqlStrings.AllKeys)
                {
                    // Every configured table name must exist in the data set, otherwise the whole
                    // load is rolled back.
                    if (!this._datEntity.Tables.Contains(tabItem))
                    {
                        _resMgr = new ResourceManager(typeof(CHSDesc));
                        String _errorMsg = string.Format(CultureInfo.InvariantCulture,
                            _resMgr.GetString("Exc_NotFoundEntityTable", CultureInfo.InvariantCulture), tabItem);
                        throw new NullReferenceException(_errorMsg);
                    }
                    //set parameters
                    SetQueryParams(tabItem);
                    // transaction mode fill single data table
                    affectedRows += this._IBridge.FillSingleDataTable(this._datEntity.Tables[tabItem], this._queryStr.SqlStrings[tabItem]);
                }
                this._IBridge.TransactionCommit();
                this._datEntity.EnforceConstraints = true;
            }
            catch
            {
                this._IBridge.TransactionRollback();
                throw;
            }
            finally
            {
                if (_resMgr != null)
                {
                    _resMgr.ReleaseAllResources();
                }
            }
            return affectedRows;
        }

        /// <summary>
        /// Update Data
        /// </summary>
        /// <returns></returns>
        public Int32 UpdateData()
        {
            Int32 affectedRows = 0;
            // Default queries and their placeholder key values serve this update alone: the stored
            // parameters are set aside and put back afterwards, so a key value given through
            // WhenTable meets no duplicate and a later BindData loads every row.
            Hashtable storedParams = null;
            if (this._queryStr.SqlStrings.Count == 0)
            {
                storedParams = (Hashtable)this._queryStr.QueryParameters.Clone();
                this._queryStr.QueryParameters.Clear();
            }
            //set default Update sql string
            this.DefaultUpdateSQL();
            try
            {
                foreach (String tabItem in this._queryStr.SqlStrings.AllKeys)
                {
                    //set parameters
                    this.SetQueryParams(tabItem);
                    // A configured name missing from the data set passes a null table to the
                    // bridge.
                    affectedRows += this._IBridge.UpdateTransactionDataTable(this._datEntity.Tables[tabItem], this._queryStr.SqlStrings[tabItem]);
                }
                this._IBridge.TransactionCommit();
                this._datEntity.AcceptChanges();
            }
            catch
            {
                this._IBridge.TransactionRollback();
                throw;
            }
            finally
            {
                if (storedParams != null)
                {
                    this._queryStr.SqlStrings.Clear();
                    this._queryStr.QueryParameters.Clear();
                    foreach (DictionaryEntry item in storedParams)
                    {
                        this._queryStr.QueryParameters.Add(item.Key, item.Value);
                    }
                }
            }
            return affectedRows;
        }
        /// <summary>
        /// Release All Of The ManagerResource
        /// </summary>
        public void Dispose()
        {
            if (this._IBridge != null)
            {
                this._IBridge.Dispose();
            }
            if (_resMgr != null)
            {
                _resMgr.ReleaseAllResources();
            }
        }

    }

    /// <summary>
    /// Query strings and parameters used by TypedDataSetManager
    /// </summary>
    [Serializable()]
    public class SqlQueryString : MarshalByRefObject
    {
        #region Public Properties

        private NameValueCollection _sqlStrings;
        public NameValueCollection SqlStrings
        {
            get
            {
                return _sqlStrings;
            }
        }
        private Hashtable _queryParams;
        public Hashtable QueryParameters
        {
            get { return _queryParams; }
        }

        #endregion

        public SqlQueryString()
        {
            this._sqlStrings = new NameValueCollection();
            this._queryParams = new Hashtable();
        }
        /// <summary>
        /// Builds the "Table.Param" key that SetQueryParams later matches by table prefix.
        /// </summary>
        public void AddParameter(String tabName, String paramName, Object paramValue)
        {
            string key =
                string.Format(CultureInfo.InvariantCulture, "{0}.{1}", tabName, paramName);
            this._queryParams.Add(key, paramValue);
        }
    }
}
