namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GroupInfo event.
	/// </summary>
	public delegate void GroupInfoEventHandler(object sender, GroupInfoEventArgs e);
}
