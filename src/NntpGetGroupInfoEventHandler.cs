namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpGetGroupInfo event.
	/// </summary>
	public delegate void NntpGetGroupInfoEventHandler(object sender, NntpGetGroupInfoEventArgs e);
}
