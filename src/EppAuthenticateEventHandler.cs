namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the EppAuthenticate event.
	/// </summary>
	public delegate void EppAuthenticateEventHandler(object sender, EppAuthenticateEventArgs e);
}
