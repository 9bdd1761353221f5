namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpAuthenticate event.
	/// </summary>
	public delegate void FtpAuthenticateEventHandler(object sender, FtpAuthenticateEventArgs e);
}
