namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpMakeDir, FtpRemoveDir and FtpDeleteFile events.
	/// </summary>
	public delegate void FtpNameEventHandler(object sender, FtpNameEventArgs e);
}
