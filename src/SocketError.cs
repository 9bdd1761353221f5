namespace Expand.Net
{
	using System;

	/// <summary>
	/// Base of the socket, client and server errors. ErrorCode holds the Winsock error number or
	/// one of the library's own negative codes.
	/// </summary>
	[Serializable]
	public class SocketError : Exception
	{
		private int errorCode;

		/// <summary>
		/// Initializes a new instance of the <see cref="SocketError"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="errorCode">Error code.</param>
		public SocketError(string message, int errorCode)
			: base(message)
		{
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SocketError"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="errorCode">Error code.</param>
		/// <param name="exception">Inner exception.</param>
		public SocketError(string message, int errorCode, Exception exception)
			: base(message, exception)
		{
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		public int ErrorCode
		{
			get { return errorCode; }
		}
	}
}
