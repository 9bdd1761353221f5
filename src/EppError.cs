namespace Expand.Net
{
    using System;

    /// <summary>
    /// Encapsulates EPP client specific exceptions: an EPP result code (2000 and above) returned by the server, or
    /// a negative code for a fault found by the client.
    /// </summary>
    [Serializable]
    public class EppError : TcpClientError
    {
        /// <summary>
        /// Constructs a new instance of the <see cref="EppError"/> class with the specified message and "error code".
        /// </summary>
        /// <param name="message">A <b>String</b> that specifies the message to be showed.</param>
        /// <param name="errorCode">An <b>Int</b> value that specifies the error code associated with this exception.</param>
        public EppError(string message, int errorCode)
            : base(message, errorCode)
        {
        }
    }
}
