namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the UserAdded event.
	/// </summary>
	public delegate void GuardUserEventHandler(object sender, GuardUserEventArgs e);
}
