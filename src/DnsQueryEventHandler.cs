namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DnsQuery event.
	/// </summary>
	public delegate void DnsQueryEventHandler(object sender, DnsQueryEventArgs e);
}
