namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Delete event.
	/// </summary>
	public delegate void Pop3DeleteEventHandler(object sender, Pop3DeleteEventArgs e);
}
