namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CommandSent event.
	/// </summary>
	public delegate void TcpTextEventHandler(object sender, TcpTextEventArgs e);
}
