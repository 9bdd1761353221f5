namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the StateChanged event.
	/// </summary>
	public delegate void Pop3ConnectionEventHandler(object sender, Pop3ConnectionEventArgs e);
}
