namespace Expand.Net
{
	/// <summary>
	/// Specifies the reply from the remote SMTP server.
	/// </summary>
	public enum BounceReason
	{
		/// <summary>
		/// Unknown reply.
		/// </summary>
		None,

		/// <summary>
		/// Temporary failed.
		/// </summary>
		TemporaryFailed,

		/// <summary>
		/// Blocked.
		/// </summary>
		Blocked,

		/// <summary>
		/// Failed.
		/// </summary>
		Failed,

		/// <summary>
		/// Unknown but 5xx error type.
		/// </summary>
		Unknown
	}
}
