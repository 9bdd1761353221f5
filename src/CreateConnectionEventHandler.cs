namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CreateConnection event.
	/// </summary>
	public delegate void CreateConnectionEventHandler(object sender, CreateConnectionEventArgs e);
}
