namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ResponseReceived event.
	/// </summary>
	public delegate void TcpListEventHandler(object sender, TcpListEventArgs e);
}
