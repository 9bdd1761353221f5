namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Ftp connection events. 
	/// </summary>
	public delegate void FtpConnectionEventHandler(object sender, FtpConnectionEventArgs e);
}
