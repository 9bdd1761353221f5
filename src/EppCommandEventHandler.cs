namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the EppCommand event.
	/// </summary>
	public delegate void EppCommandEventHandler(object sender, EppCommandEventArgs e);
}
