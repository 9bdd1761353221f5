namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the MessageLoading event.
	/// </summary>
	public delegate void Pop3LoadMessageEventHandler(object sender, Pop3LoadMessageEventArgs e);
}
