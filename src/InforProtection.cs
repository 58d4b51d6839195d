using System;
using System.Text;
using System.Security.Cryptography;

namespace DxbClient
{
    /// <summary>
    /// 數據庫連接信息保護器。
    /// </summary>
    /// <example>
    /// 下面的代碼演示 InforProtection 功能的幾個功能。
    /// <code>
    /// public class ConnectionManager
    /// {
    ///     // Required library member
    ///     private InforProtection infPro;
    ///     public ConnectionManager()
    ///     {
    ///         infPro = new InforProtection();
    ///     }
    ///     
    ///     // Initialize some connection information.
    ///     public byte[] DBHost
    ///     {
    ///         // Connection host protection.
    ///         set
    ///         {
    ///             Plist.HostName = infPro.EncryptString(value);
    ///         }
    ///         get
    ///         {
    ///             return Plist.HostName;
    ///         }
    ///     }
    /// }
    /// </code>
    /// </example>
    internal class InforProtection
    {
        #region Class Member Declarations

        /// <summary>
        /// 算法的可選附加字節
        /// </summary>
        private byte[] _entropy;
        /// <summary>
        /// 用戶或者計算機的加密保護範圍
        /// </summary>
        private DataProtectionScope _scope;
        #endregion
        
        #region Constructor and helper function

        /// <summary>
        /// 實例化 DataProtection 實例。
        /// </summary>
        public InforProtection()
        {
            // Eighteen zero bytes of entropy are used; the same entropy and scope must be given to
            // decrypt data protected here.
            _entropy = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0 };
            // LocalMachine scope lets any account on the same machine decrypt the data, but no
            // other machine.
            _scope = DataProtectionScope.LocalMachine;
        }

        /// <summary>
        /// 實例化只有附加加密的 DataProtection 實例。
        /// </summary>
        /// <param name="initEntropy">初始化附加加密</param>
        public InforProtection(byte[] initEntropy)
        {
            _entropy = initEntropy;
            _scope = DataProtectionScope.LocalMachine;
        }

        /// <summary>
        /// 實例化 DataProtection 對象
        /// </summary>
        /// <param name="initEntropy">初始化附加加密</param>
        /// <param name="scope">加密範圍</param>
        public InforProtection(byte[] initEntropy, DataProtectionScope scope)
        {
            _entropy = initEntropy;
            _scope = scope;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// 以 Unicode 方式將字符串轉換為字符數組，並用 Protect 方法給數據塊通過加密保護
        /// </summary>
        /// <param name="strToEnc">要保護的字符串</param>
        /// <returns>保護後的加密字符數組</returns>
        public byte[] EncryptString(string strToEnc)
        {
            if (strToEnc == null) 
                throw new System.ArgumentNullException("strToEnc", "需要保护的字符信息为空");
            byte[] myProtect = Encoding.Unicode.GetBytes(strToEnc);
            // An empty string gives an empty array that is returned without protection;
            // DecryptString returns an empty string for it.
            if (myProtect.Length == 0)
                return myProtect;
            // UTF-16 bytes are protected, so a five-character string is 10 bytes before
            // protection.
            return ProtectedData.Protect(myProtect,_entropy,_scope);
        }

        /// <summary>
        /// 用 EncryptString 方法產生的塊數據進行解保護，並將之轉化為字符串返回
        /// </summary>
        /// <param name="datToDec">要解保護的數據</param>
        /// <returns>解保護後的字符串</returns>
        public string DecryptString(byte[] datToDec)
        {
            if (datToDec == null)
                throw new System.ArgumentNullException("datToDec", "需要解保护的数据为空");
            // Empty input matches the unprotected empty output of EncryptString.
            if (datToDec.Length == 0)
                return "";
            // Throws a CryptographicException if the data was protected on another machine or with
            // other entropy.
            byte[] unProtect = ProtectedData.Unprotect(datToDec,_entropy,_scope);
            return Encoding.Unicode.GetString(unProtect);
        }
        #endregion
     }
}
