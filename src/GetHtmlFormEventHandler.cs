namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GetHtmlForm event.
	/// </summary>
	public delegate void GetHtmlFormEventHandler(object sender, GetHtmlFormEventArgs e);
}
