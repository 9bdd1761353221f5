namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Authenticate event.
	/// </summary>
	public delegate void Pop3AuthenticateEventHandler(object sender, Pop3AuthenticateEventArgs e);
}
