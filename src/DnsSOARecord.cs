/*
 * Carries a zone's start of authority as two domain names followed by five numbers: the serial,
 * then the refresh, retry, expiration and minimum TTL values. BuildData writes these seven fields
 * through the message in a fixed order, and ParseData reads them back in that same order, so the
 * two methods must stay in step.
 */
namespace Expand.Net
{
	/// <summary>
	/// The start of a zone of authority.
	/// </summary>
	public class DnsSOARecord : DnsRecord
	{
		private string primaryNameServer;
		private string responsibleMailbox;
		private long serialNumber;
		private long refreshInterval;
		private long retryInterval;
		private long expirationLimit;
		private long minimumTTL;

		public DnsSOARecord()
		{
			// Both names start empty rather than null, and the five numbers start at zero.
			primaryNameServer = string.Empty;
			responsibleMailbox = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			// This order is the order on the wire, so changing it here but not in ParseData would
			// misread the fields of every SOA record.
			message.WriteName(PrimaryNameServer);
			message.WriteName(ResponsibleMailbox);
			message.WriteInt32(SerialNumber);
			message.WriteInt32(RefreshInterval);
			message.WriteInt32(RetryInterval);
			message.WriteInt32(ExpirationLimit);
			message.WriteInt32(MinimumTTL);
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			PrimaryNameServer = message.ReadName();
			ResponsibleMailbox = message.ReadName();
			SerialNumber = message.ReadInt32();
			RefreshInterval = message.ReadInt32();
			RetryInterval = message.ReadInt32();
			ExpirationLimit = message.ReadInt32();
			MinimumTTL = message.ReadInt32();
		}

		public override int RecordType
		{
			get { return DnsConstants.SOA_Type; }
		}

		public string PrimaryNameServer
		{
			get { return primaryNameServer; }
			set { primaryNameServer = value; }
		}

		public string ResponsibleMailbox
		{
			get { return responsibleMailbox; }
			set { responsibleMailbox = value; }
		}

		public long SerialNumber
		{
			get { return serialNumber; }
			set { serialNumber = value; }
		}

		public long RefreshInterval
		{
			get { return refreshInterval; }
			set { refreshInterval = value; }
		}

		public long RetryInterval
		{
			get { return retryInterval; }
			set { retryInterval = value; }
		}

		public long ExpirationLimit
		{
			get { return expirationLimit; }
			set { expirationLimit = value; }
		}

		public long MinimumTTL
		{
			get { return minimumTTL; }
			set { minimumTTL = value; }
		}
	}
}
