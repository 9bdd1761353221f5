namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the AsyncConnect event
	/// of several classes.
	/// </summary>
	public delegate void AsyncConnectEventHandler(object sender, AsyncConnectEventArgs e);
}
