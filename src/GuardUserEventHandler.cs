namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ConnectionAdded event.
	/// </summary>
	public delegate void GuardUserEventHandler(object sender, GuardUserEventArgs e);
}
