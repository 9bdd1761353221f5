namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DnsRecords event.
	/// </summary>
	public delegate void DnsRecordsEventHandler(object sender, DnsRecordsEventArgs e);
}
