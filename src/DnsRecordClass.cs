namespace Expand.Net
{
	/// <summary>
	/// Specifies the domain name system (DNS) resource record class.
	/// </summary>
	public enum DnsRecordClass
	{
		/// <summary>
		/// Values are the DNS class codes carried in resource records.
		/// </summary>
		Internet = 1,

		Chaos = 3,

		Hesiod = 4
	}
}
