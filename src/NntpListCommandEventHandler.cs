namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle list command related events.
	/// </summary>
	public delegate void NntpListCommandEventHandler(object sender, NntpListCommandEventArgs e);
}
