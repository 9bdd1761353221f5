namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpHelpCommand event.
	/// </summary>
	public delegate void FtpHelpCommandEventHandler(object sender, FtpHelpCommandEventArgs e);
}
