namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseForm event.
	/// </summary>
	public delegate void ParseFormEventHandler(object sender, ParseFormEventArgs e);
}
