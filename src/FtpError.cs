namespace Expand.Net
{
    using System;

    /// <summary>
    /// Encapsulates FTP specific exceptions.
    /// </summary>
    [Serializable]
    public class FtpError : TcpClientError
    {
        /// <summary>
        /// Error message with description.
        /// </summary>
        public const string CustomFtpProxyRequired = "CustomFtpProxy event required but not assigned";

        /// <summary>
        /// Error code with description.
        /// </summary>
        public const int CustomFtpProxyRequiredCode = -200;

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpError"/> class with the specified message string
        /// and error code.
        /// </summary>
        /// <param name="message">The string used for the <see cref="Exception.Message"/> property.</param>
        /// <param name="errorCode">The value used for the <see cref="ErrorCode"/> property.</param>
        public FtpError(string message, int errorCode)
            : base(message, errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpError"/> class with the specified message string
        /// and inner exception.
        /// </summary>
        /// <param name="message">The string used for the <see cref="Exception.Message"/> property.</param>
        /// <param name="errorCode">The value used for the <see cref="ErrorCode"/> property.</param>
        /// <param name="exception">The instance used for the <see cref="Exception.InnerException"/> property.</param>
        public FtpError(string message, int errorCode, Exception exception)
            : base(message, errorCode, exception)
        {
        }
    }
}
