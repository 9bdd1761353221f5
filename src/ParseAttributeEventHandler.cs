namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseAttribute event.
	/// </summary>
	public delegate void ParseAttributeEventHandler(object sender, ParseAttributeEventArgs e);
}
