namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DnsResolveRecords event.
	/// </summary>
	public delegate void DnsResolveRecordsEventHandler(object sender, DnsResolveRecordsEventArgs e);
}
