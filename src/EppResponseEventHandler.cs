namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the EppResponse event.
	/// </summary>
	public delegate void EppResponseEventHandler(object sender, EppResponseEventArgs e);
}
