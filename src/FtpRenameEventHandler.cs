namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the FtpRename event.
	/// </summary>
	public delegate void FtpRenameEventHandler(object sender, FtpRenameEventArgs e);
}
