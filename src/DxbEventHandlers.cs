using System.Data;
using System.Data.Common;

namespace DxbClient
{
    /// <summary>
    /// 定義一種類型來表示方法用來解決對 DataTable 表執行數據更新的事件的處理程序。
    /// 無返回值。
    /// </summary>
    /// <param name="args">包含相關的事件數據變量。</param>
    public delegate void OnFillErrorEventHandler(FillErrorEventArgs args);

    /// <summary>
    /// 定義一種類型來表示在數據源執行更新命令之前發生的事件的處理程序。
    /// 無返回值。
    /// </summary>
    /// <param name="args">包含相關的事件數據變量。</param>
    public delegate void OnRowUpdatingEventHandler(RowUpdatingEventArgs args);

    /// <summary>
    /// 定義一種類型來表示在數據源執行更新命令之後發生的事件的處理程序。
    /// 無返回值。
    /// </summary>
    /// <param name="args">包含相關的事件數據變量。</param>
    public delegate void OnRowUpdatedEventHandler(RowUpdatedEventArgs args);
}
