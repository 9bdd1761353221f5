namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DnsDeleteCache event.
	/// </summary>
	public delegate void DnsDeleteCacheEventHandler(object sender, DnsDeleteCacheEventArgs e);
}
