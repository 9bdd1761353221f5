namespace Expand.Net
{
	using System;

	/// <summary>
	/// Raised when an HTTP server answers with an error status; ErrorCode then holds the status
	/// code and ResponseText the lines of the response.
	/// </summary>
	[Serializable]
	public class HttpError : TcpClientError
	{
		private string[] responseText;

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpError"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="errorCode">Error code.</param>
		/// <param name="responseText">Lines of the server response, or null.</param>
		public HttpError(string message, int errorCode, string[] responseText)
			: base(message, errorCode)
		{
			this.responseText = responseText;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpError"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="errorCode">Error code.</param>
		/// <param name="responseText">Lines of the server response, or null.</param>
		/// <param name="exception">Inner exception.</param>
		public HttpError(string message, int errorCode, string[] responseText, Exception exception)
			: base(message, errorCode, exception)
		{
			this.responseText = responseText;
		}

		/// <summary>
		/// Gets the lines of the server response; null when there was none.
		/// </summary>
		public string[] ResponseText
		{
			get { return responseText; }
		}
	}
}
