namespace Expand.Net
{
	/// <summary>
	/// A domain name pointer, as used for reverse (in-addr.arpa) lookups.
	/// </summary>
	public class DnsPTRRecord : DnsRecord
	{
		private string domainName;

		public DnsPTRRecord()
		{
			domainName = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			message.WriteName(DomainName);
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			DomainName = message.ReadName();
		}

		public override int RecordType
		{
			get { return DnsConstants.PTR_Type; }
		}

		public string DomainName
		{
			get { return domainName; }
			set { domainName = value; }
		}
	}
}
