namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpSiteCommand event.
	/// </summary>
	public delegate void FtpSiteCommandEventHandler(object sender, FtpSiteCommandEventArgs e);
}
