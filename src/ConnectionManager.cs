using System;

namespace DxbClient
{
    /// <summary>
    /// Chooses the saved connection file: from the configuration by default, or at run time by its
    /// index in the connection folder or by its name without extension.
    /// </summary>
    public class ConnectionManager
    {
        #region Private Fields

        private Boolean _isRuntime;
        private Int32 _connectionIndex;
        private String _connectionName;

        #endregion

        /// <summary>
        /// Creates a manager that takes the file named by the configuration.
        /// </summary>
        public ConnectionManager()
        {
            _connectionIndex = -1;
        }

        #region Public Properties

        /// <summary>
        /// True to choose the file by ConnectionIndex or ConnectionName instead of the configuration.
        /// </summary>
        public Boolean IsRuntime
        {
            get { return _isRuntime; }
            set { _isRuntime = value; }
        }

        /// <summary>
        /// The position of the file in the connection folder; -1 for none.
        /// </summary>
        public Int32 ConnectionIndex
        {
            get { return _connectionIndex; }
            set { _connectionIndex = value; }
        }

        /// <summary>
        /// The file name without extension; null for none.
        /// </summary>
        public String ConnectionName
        {
            get { return _connectionName; }
            set { _connectionName = value; }
        }

        #endregion
    }
}
