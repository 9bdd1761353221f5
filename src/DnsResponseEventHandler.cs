namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DnsResponse event.
	/// </summary>
	public delegate void DnsResponseEventHandler(object sender, DnsResponseEventArgs e);
}
