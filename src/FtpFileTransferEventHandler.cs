namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpDownloadFile and FtpUploadFile events.
	/// </summary>
	public delegate void FtpFileTransferEventHandler(object sender, FtpFileTransferEventArgs e);
}
