namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ConnectionData event.
	/// </summary>
	public delegate void ConnectionDataEventHandler(object sender, ConnectionDataEventArgs e);
}
