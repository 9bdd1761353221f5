/*
 * Shared HTTP constants: default ports for direct and proxy connections, plus an agent string.
 */
namespace Expand.Net
{
    public sealed class HttpUtils
    {
        public const int DefaultHttpPort = 80;
        public const int DefaultHttpProxyPort = 8080;
        public const string InternetAgent = "Mozilla/4.0 (compatible; Clever Internet Suite 7.0)";        
        
        #region [ private HttpUtils() ]

        /// <summary>
        /// Private constructor on a sealed class, so it cannot be created.
        /// </summary>
        private HttpUtils()
        {
        }

        #endregion



    }
}
