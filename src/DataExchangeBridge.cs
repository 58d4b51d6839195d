using System;
using System.Data.Common;
using System.Data;
using System.Resources;
namespace DxbClient
{
    /// <summary>
    /// DataExchangeBridge 核心類
    /// </summary>
    /// <remarks>
    /// 此類是DxbClient類的核心，
    /// 使用此類可以連接訪問不同類型的數據庫.
    /// 使用 IDataExchangeBridge 接口，方便用於網絡對像傳輸和使用
    /// 如果使用此 Dll 庫，請將它的配置信息複製到主應用程序配置 
    /// </remarks>
    /// <example>
    /// 下面演示瞭如何使用這個類來訪問數據庫
    /// <code>
    /// DataExchangeBridge dxb=new DataExchangeBridge();
    /// // 數據填充儲存在 DataTable
    /// dxb.GetDxbInstance.FillSingleDataTable(dataTable,"Select * FROM table");
    /// for(int i=0;i&lt;dataTable.Rows.Count;i++)
    /// {
    ///     Console.Write(dataTable.Rows[i][0].ToString());
    ///     Console.Write("  ");
    ///     Console.Write(dataTable.Rows[i][1].ToString());
    ///     Console.WriteLine();                        
    /// }
    /// </code>
    /// </example>
    public sealed partial class DataExchangeBridge : IDisposable
    {
        /// <summary>
        /// 析構函數
        /// </summary>
        ~DataExchangeBridge()
        {
            // The finalizer releases only the resource manager; the provider is released only
            // through Dispose.
            _resMgr.ReleaseAllResources();
        }

        /// <summary>
        /// 釋放實現了 System.IDisposable 接口的對象和其成員佔用的托管或非托管的資源.
        /// </summary>
        public void Dispose()
        {
            // Disposing the provider commits any open transaction and closes its connection.
            _idxb.Dispose();
            // Finalization is skipped once disposed, so the resource manager is released here.
            _resMgr.ReleaseAllResources();
            GC.SuppressFinalize(this);
        }
    }
}
