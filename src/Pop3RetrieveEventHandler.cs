namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Retrieve event.
	/// </summary>
	public delegate void Pop3RetrieveEventHandler(object sender, Pop3RetrieveEventArgs e);
}
