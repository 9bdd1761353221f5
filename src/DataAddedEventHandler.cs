namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DataAdded event.
	/// </summary>
	public delegate void DataAddedEventHandler(object sender, DataAddedEventArgs e);
}
