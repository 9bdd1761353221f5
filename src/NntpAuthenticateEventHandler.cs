namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpAuthenticate event.
	/// </summary>
	public delegate void NntpAuthenticateEventHandler(object sender, NntpAuthenticateEventArgs e);
}
