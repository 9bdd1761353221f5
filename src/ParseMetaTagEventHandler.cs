namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseMetaTag event.
	/// </summary>
	public delegate void ParseMetaTagEventHandler(object sender, ParseMetaTagEventArgs e);
}
