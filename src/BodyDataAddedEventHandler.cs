namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the BodyDataAdded event.
	/// </summary>
	public delegate void BodyDataAddedEventHandler(object sender, BodyDataAddedEventArgs e);
}
