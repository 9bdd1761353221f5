using System;

namespace Expand.Net
{
    /// <summary>
    /// The error of a CryptoAPI call or of a certificate lookup. ErrorCode holds the CryptoAPI
    /// error, or a negative code of the library.
    /// </summary>
    [Serializable]
    public class CryptError : Exception
    {
        private int errorCode;

        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        public CryptError(string message, int errorCode)
            : base(message)
        {
            this.errorCode = errorCode;
        }
    }
}
