namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the progress of a transfer.
	/// </summary>
	public delegate void SocketProgressEventHandler(object sender, SocketProgressEventArgs e);
}
