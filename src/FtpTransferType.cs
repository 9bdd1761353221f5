namespace Expand.Net
{
	/// <summary>
	/// Indicates how to handle the transfer of a file.
	/// </summary>
	public enum FtpTransferType
    {		
		/// <summary>
		/// Ascii mode.
		/// </summary>
		Ascii,

		/// <summary>
		/// Binary mode.
		/// </summary>
		Binary
	}
}
