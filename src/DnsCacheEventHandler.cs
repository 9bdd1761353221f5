namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DnsCache event.
	/// </summary>
	public delegate void DnsCacheEventHandler(object sender, DnsCacheEventArgs e);
}
