namespace Expand.Net
{
	/// <summary>
	/// Represents the FTP file transfer status.
	/// </summary>
	public enum FtpFileTransferStatus
	{
		/// <summary>
		/// Success.
		/// </summary>
		Success,

		/// <summary>
		/// Fail.
		/// </summary>
		Fail,	

		/// <summary>
		/// Abort.
		/// </summary>
		Abort
	}
}
