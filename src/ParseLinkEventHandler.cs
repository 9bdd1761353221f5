namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseLink event.
	/// </summary>
	public delegate void ParseLinkEventHandler(object sender, ParseLinkEventArgs e);
}
