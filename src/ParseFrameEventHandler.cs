namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ParseFrame event.
	/// </summary>
	public delegate void ParseFrameEventHandler(object sender, ParseFrameEventArgs e);
}
