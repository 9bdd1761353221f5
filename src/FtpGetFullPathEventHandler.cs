namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpGetFullPath event.
	/// </summary>
	public delegate void FtpGetFullPathEventHandler(object sender, FtpGetFullPathEventArgs e);
}
