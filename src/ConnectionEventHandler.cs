namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle connection related events.
	/// </summary>
	public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);
}
