using System.Data.Common;
using System.Resources;

namespace DxbClient
{
    /// <summary>
    /// DataExchangeBridge
    /// </summary>
    public sealed partial class DataExchangeBridge
    {
    }


}
