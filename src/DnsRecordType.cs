namespace Expand.Net
{
	/// <summary>
	/// Specifies the type of resource record.
	/// </summary>
	public enum DnsRecordType
    {
		/// <summary>
		/// Specifies an IP address.
		/// </summary>
		A = 1,

		/// <summary>
		/// Specifies an authoritative name server.
		/// </summary>
		NS = 2,

		/// <summary>
		/// Specifies the canonical name for an alias.
		/// </summary>
		CNAME = 5,

		/// <summary>
		/// Specifies the start of a zone of authority.
		/// </summary>
		SOA = 6,

		/// <summary>
		/// Specifies a domain name pointer.
		/// </summary>
		PTR = 12,

		/// <summary>
		/// Specifies a mail server.
		/// </summary>
		MX = 15,

		/// <summary>
		/// Specifies text information.
		/// </summary>
		TXT = 16
	}
}
