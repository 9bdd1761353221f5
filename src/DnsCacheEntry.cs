using System;

namespace Expand.Net
{
	/// <summary>
	/// An answer a DnsServer got upstream, kept for the name and type it was asked for.
	/// </summary>
	public class DnsCacheEntry
	{
		private int recordType;
		private string name;
		private DnsRecordList answers;
		private DnsRecordList nameServers;
		private DnsRecordList additionalRecords;
		private DateTime createdOn;

		public DnsCacheEntry()
		{
			name = string.Empty;
			answers = new DnsRecordList();
			nameServers = new DnsRecordList();
			additionalRecords = new DnsRecordList();
			createdOn = DateTime.Now;
		}

		private static long GetMinimumTTL(DnsRecordList records, long ttl)
		{
			foreach (DnsRecord record in records)
			{
				ttl = Math.Min(ttl, record.TTL);
			}
			return ttl;
		}

		/// <summary>
		/// True once the shortest TTL of the entry's records has passed since CreatedOn (local time);
		/// an entry without records is expired.
		/// </summary>
		public bool IsExpired
		{
			get
			{
				long ttl = GetMinimumTTL(Answers, GetMinimumTTL(NameServers, GetMinimumTTL(AdditionalRecords, long.MaxValue)));
				if (ttl == long.MaxValue)
				{
					return true;
				}
				return DateTime.Now >= CreatedOn.AddSeconds(ttl);
			}
		}

		public int RecordType
		{
			get { return recordType; }
			set { recordType = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public DnsRecordList Answers
		{
			get { return answers; }
		}

		public DnsRecordList NameServers
		{
			get { return nameServers; }
		}

		public DnsRecordList AdditionalRecords
		{
			get { return additionalRecords; }
		}

		public DateTime CreatedOn
		{
			get { return createdOn; }
			set { createdOn = value; }
		}
	}
}
