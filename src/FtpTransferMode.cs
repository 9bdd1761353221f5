namespace Expand.Net
{
	/// <summary>
	/// Specifies the transmission mode for FTP data.
	/// </summary>
	public enum FtpTransferMode
    {	
		/// <summary>
		/// Block mode.
		/// </summary>
		Block,

		/// <summary>
		/// Compressed mode.
		/// </summary>
		Compressed,

		/// <summary>
		/// Stream mode.
		/// </summary>
		Stream,

		/// <summary>
		/// Deflate mode.
		/// </summary>
		Deflate
	}
}
