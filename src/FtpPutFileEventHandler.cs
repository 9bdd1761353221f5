namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpPutFile event.
	/// </summary>
	public delegate void FtpPutFileEventHandler(object sender, FtpPutFileEventArgs e);
}
