namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CheckingBounced event.
	/// </summary>
	public delegate void CheckingBouncedEventHandler(object sender, CheckingBouncedEventArgs e);
}
