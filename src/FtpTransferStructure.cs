namespace Expand.Net
{
	/// <summary>
	/// Specifies the structure for FTP data.
	/// </summary>
	public enum FtpTransferStructure
	{
        /// <summary>
        /// File structure.
        /// </summary>
        File,

		/// <summary>
		/// Record structure.
		/// </summary>
		Record,

		/// <summary>
		/// Page structure.
		/// </summary>
		Page
	}
}
