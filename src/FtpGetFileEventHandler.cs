namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpGetFile event.
	/// </summary>
	public delegate void FtpGetFileEventHandler(object sender, FtpGetFileEventArgs e);
}
