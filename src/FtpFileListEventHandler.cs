namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpFileList event.
	/// </summary>
	public delegate void FtpFileListEventHandler(object sender, FtpFileListEventArgs e);
}
