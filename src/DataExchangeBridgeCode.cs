using System.Data.Common;
using System.Resources;
namespace DxbClient
{
    /// <summary>
    /// DataExchangeBridge Code
    /// </summary>
    public sealed partial class DataExchangeBridge
    {
    }
}
