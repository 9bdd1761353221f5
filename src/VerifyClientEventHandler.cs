namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the VerifyClient event.
	/// </summary>
	public delegate void VerifyClientEventHandler(object sender, VerifyClientEventArgs e);
}
