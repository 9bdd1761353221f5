namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GroupOverview event.
	/// </summary>
	public delegate void GroupOverviewEventHandler(object sender, GroupOverviewEventArgs e);
}
