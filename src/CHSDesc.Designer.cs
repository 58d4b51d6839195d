namespace DxbClient {
    /// <summary>
    ///   一個強類型資源類別，用以查詢當地語系化字串等等。
    /// </summary>
    // 這個類別是自動產生的，利用類似 ResGen 或 Visual Studio 的工具。
    // 若要加入或移除成員，請編輯您的 .ResX 檔，然後重新執行 ResGen
    // (利用 /str 選項)，或是重建您的 VS 專案。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CHSDesc {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CHSDesc() {
        }
        
        /// <summary>
        ///   傳回這個類別使用的快取的 ResourceManager 執行個體。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DxbClient.CHSDesc", typeof(CHSDesc).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   使用此強類型資源類別，為所有資源查閱
        ///   覆寫目前執行緒的 CurrentUICulture 屬性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   查詢類似 Unable to construct SqlParameter name. 的當地語系化字串。
        /// </summary>
        internal static string Exc_BuildSqlParameterName {
            get {
                return ResourceManager.GetString("Exc_BuildSqlParameterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Save connection file failure, path not exist. 的當地語系化字串。
        /// </summary>
        internal static string Exc_GetConnectionFilePath {
            get {
                return ResourceManager.GetString("Exc_GetConnectionFilePath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Unknown database type. 的當地語系化字串。
        /// </summary>
        internal static string Exc_GetDatabaseType {
            get {
                return ResourceManager.GetString("Exc_GetDatabaseType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Read connection key failed. 的當地語系化字串。
        /// </summary>
        internal static string Exc_GetPathFromRegist {
            get {
                return ResourceManager.GetString("Exc_GetPathFromRegist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Interface isn&apos;t fully implemented... 的當地語系化字串。
        /// </summary>
        internal static string Exc_ImplementIDataExchangeBridge {
            get {
                return ResourceManager.GetString("Exc_ImplementIDataExchangeBridge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Not found the Data Source string. 的當地語系化字串。
        /// </summary>
        internal static string Exc_Miss_DataSource {
            get {
                return ResourceManager.GetString("Exc_Miss_DataSource", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Not found the Initial Catalog string. 的當地語系化字串。
        /// </summary>
        internal static string Exc_Miss_InitialCatalog {
            get {
                return ResourceManager.GetString("Exc_Miss_InitialCatalog", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Can&apos;t found entity data table. 的當地語系化字串。
        /// </summary>
        internal static string Exc_NotFoundEntityTable {
            get {
                return ResourceManager.GetString("Exc_NotFoundEntityTable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 SqlServer database management system only. 的當地語系化字串。
        /// </summary>
        internal static string Exc_SqlServerOnly {
            get {
                return ResourceManager.GetString("Exc_SqlServerOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Types 的當地語系化字串。
        /// </summary>
        internal static string RegistKeyName {
            get {
                return ResourceManager.GetString("RegistKeyName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 Software\\DBIN 的當地語系化字串。
        /// </summary>
        internal static string RegistKeyPath {
            get {
                return ResourceManager.GetString("RegistKeyPath", resourceCulture);
            }
        }
    }
}
