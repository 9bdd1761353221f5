namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the CanLogin event.
	/// </summary>
	public delegate void GuardCanLoginEventHandler(object sender, GuardCanLoginEventArgs e);
}
