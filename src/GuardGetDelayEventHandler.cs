namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GetDelay event.
	/// </summary>
	public delegate void GuardGetDelayEventHandler(object sender, GuardGetDelayEventArgs e);
}
