using System;

namespace Expand.Net
{
	/// <summary>
	/// A resource record, or a question when it stands in a message's Queries. The concrete class
	/// gives the record type; each one writes and reads its own RDATA.
	/// </summary>
	public abstract class DnsRecord
	{
		private string name;
		private long ttl;
		private DnsRecordClass recordClass;

		protected DnsRecord()
		{
			name = string.Empty;
			recordClass = DnsRecordClass.Internet;
		}

		/// <summary>
		/// Makes the record for a type code, or returns null for a type this library does not know.
		/// </summary>
		internal static DnsRecord CreateRecord(int recordType)
		{
			switch (recordType)
			{
				case DnsConstants.A_Type :
					return new DnsARecord();
				case DnsConstants.NS_Type :
					return new DnsNSRecord();
				case DnsConstants.CNAME_Type :
					return new DnsCNAMERecord();
				case DnsConstants.SOA_Type :
					return new DnsSOARecord();
				case DnsConstants.PTR_Type :
					return new DnsPTRRecord();
				case DnsConstants.MX_Type :
					return new DnsMXRecord();
				case DnsConstants.TXT_Type :
					return new DnsTXTRecord();
				default :
					return null;
			}
		}

		/// <summary>
		/// Writes the RDATA through the message that is being built; the message writes the length.
		/// </summary>
		internal abstract void BuildData(DnsMessage message);

		/// <summary>
		/// Reads length bytes of RDATA from the message that is being parsed.
		/// </summary>
		internal abstract void ParseData(DnsMessage message, int length);

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Time to live in seconds.
		/// </summary>
		public long TTL
		{
			get { return ttl; }
			set { ttl = value; }
		}

		public abstract int RecordType
		{
			get;
		}

		public DnsRecordClass RecordClass
		{
			get { return recordClass; }
			set { recordClass = value; }
		}
	}
}
