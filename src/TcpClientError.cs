namespace Expand.Net
{
	using System;

	/// <summary>
	/// Raised by the command clients when the server rejects a command; ErrorCode then holds the
	/// reply code.
	/// </summary>
	[Serializable]
	public class TcpClientError : SocketError
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TcpClientError"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="errorCode">Error code.</param>
		public TcpClientError(string message, int errorCode)
			: base(message, errorCode)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TcpClientError"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="errorCode">Error code.</param>
		/// <param name="exception">Inner exception.</param>
		public TcpClientError(string message, int errorCode, Exception exception)
			: base(message, errorCode, exception)
		{
		}
	}
}
