namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseImage event.
	/// </summary>
	public delegate void ParseImageEventHandler(object sender, ParseImageEventArgs e);
}
