namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CanConnect event.
	/// </summary>
	public delegate void GuardCanConnectEventHandler(object sender, GuardCanConnectEventArgs e);
}
