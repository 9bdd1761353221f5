namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpCanAccessGroup event.
	/// </summary>
	public delegate void NntpCanAccessGroupEventHandler(object sender, NntpCanAccessGroupEventArgs e);
}
