/*
 * Event argument classes for a DNS server's events, each carrying a UDP connection plus the data
 * for one step: a query, a query with its response, records looked up by name, a cache entry by
 * name and record type, a cache deletion, or a resolve request.
 */
using System;

namespace Expand.Net
{
	public class DnsConnectionEventArgs : EventArgs
	{
		private UdpUserConnection connection;

		public DnsConnectionEventArgs(UdpUserConnection connection) : base()
		{
			this.connection = connection;
		}

		public UdpUserConnection Connection
		{
			get {return connection;}
		}
	}

	public class DnsQueryEventArgs : DnsConnectionEventArgs
	{
		private DnsMessage query;

		public DnsQueryEventArgs(UdpUserConnection connection, DnsMessage query)
			: base(connection)
		{
			this.query = query;
		}

		public DnsMessage Query
		{
			get {return query;}
		}
	}

	public class DnsResponseEventArgs : DnsQueryEventArgs
	{
		private DnsMessage response;
		
		public DnsResponseEventArgs(UdpUserConnection connection,
			DnsMessage query, DnsMessage response):
			base(connection,query)
		{
			this.response = response;
		}

		public DnsMessage Response
		{
			get {return response;}
		}
	}

	/// <summary>
	/// Records is handed in by the raiser; handlers add to it rather than replace it, as
	/// DnsFileHandler's handed-zone reader does.
	/// </summary>
	public class DnsRecordsEventArgs : DnsConnectionEventArgs
	{
		private DnsRecordList records;
		private string name;

		public DnsRecordsEventArgs(UdpUserConnection connection, string name,
			DnsRecordList records) : base(connection)
		{
			this.records = records;
			this.name = name;
		}

		public DnsRecordList Records
		{
			get{return records;}
		}

		public string Name
		{
			get{return name;}
		}
	}

	/// <summary>
	/// CacheEntry starts null. A handler sets it to return a loaded entry, as DnsFileHandler's
	/// cache reader does, and the save handler reads it as the entry to write.
	/// </summary>
	public class DnsCacheEventArgs : DnsConnectionEventArgs
	{
		private string name;
		private int recordType;
		private DnsCacheEntry cacheEntry;
		
		public DnsCacheEventArgs(UdpUserConnection connection, string name,
			int recordType) : base(connection)
		{
			this.name = name;
			this.recordType = recordType;
		}

		public string Name
		{
			get {return name;}
		}

		public int RecordType
		{
			get {return recordType;}
		}

		public DnsCacheEntry CacheEntry
		{
			get {return cacheEntry;}
			set {cacheEntry = value;}
		}
	}

	/// <summary>
	/// Identifies the cache file to remove by the same name and record type used for reading and
	/// writing it.
	/// </summary>
	public class DnsDeleteCacheEventArgs : DnsConnectionEventArgs
	{
		private string name;
		private int recordType;
		
		public DnsDeleteCacheEventArgs(UdpUserConnection connection, string name,
			int recordType) : base(connection)
		{
			this.name = name;
			this.recordType = recordType;
		}

		public string Name
		{
			get {return name;}
		}

		public int RecordType
		{
			get {return recordType;}
		}
	}

	/// <summary>
	/// Unlike the other classes it carries a Handled flag that handlers can set; Response is
	/// supplied by the raiser.
	/// </summary>
	public class DnsResolveRecordsEventArgs : DnsConnectionEventArgs
	{
		private string name;
		private int recordType;
		private DnsMessage response;
		private bool handled;
		
		public DnsResolveRecordsEventArgs(UdpUserConnection connection, string name,
			int recordType, DnsMessage response) : base(connection)
		{
			this.name = name;
			this.recordType = recordType;
			this.response = response;
		}

		public string Name
		{
			get {return name;}
		}

		public int RecordType
		{
			get {return recordType;}
		}

		public DnsMessage Response
		{
			get {return response;}
		}

		public bool Handled
		{
			get {return handled;}
			set {handled = value;}
		}
	}
}
