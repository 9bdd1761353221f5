/*
 * Carries the domain name of a name server as the record's data, written and read as one name
 * through the message being built or parsed.
 */
namespace Expand.Net
{
	/// <summary>
	/// The authoritative name server of a domain.
	/// </summary>
	public class DnsNSRecord : DnsRecord
	{
		private string nameServer;

		public DnsNSRecord()
		{
			// An unset record holds an empty name, not null.
			nameServer = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			message.WriteName(NameServer);
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			NameServer = message.ReadName();
		}

		public override int RecordType
		{
			get { return DnsConstants.NS_Type; }
		}

		public string NameServer
		{
			get { return nameServer; }
			set { nameServer = value; }
		}
	}
}
