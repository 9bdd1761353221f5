using System;
using System.ComponentModel;
using System.IO;

namespace Expand.Net
{
	/// <summary>
	/// A DNS server over UDP. Each question is answered from the handed (zone) records, else from
	/// an unexpired cache entry, else by asking the Forwarder, whose answer is then cached. Zones
	/// and cache are supplied through events, for example by a <see cref="DnsFileHandler"/>.
	/// </summary>
	public class DnsServer : UdpServer
	{
		// CNAME chains in the handed records are followed this many steps at most.
		private const int MaxAliasLevel = 8;

		private static readonly object queryReceived = new object();
		private static readonly object responseSent = new object();
		private static readonly object resolveRecords = new object();
		private static readonly object getHandedRecords = new object();
		private static readonly object getCachedRecords = new object();
		private static readonly object addCachedRecords = new object();
		private static readonly object deleteCachedRecords = new object();

		private string forwarder;
		private int forwarderPort;

		public DnsServer()
		{
			Port = DnsUtils.DefaultDnsPort;
			forwarder = string.Empty;
			forwarderPort = DnsUtils.DefaultDnsPort;
		}

		protected override UdpUserConnection CreateDefaultConnection()
		{
			return new UdpUserConnection();
		}

		/// <summary>
		/// Answers the datagram. The reply is written here, because the connection is disposed as
		/// soon as this returns. A failure is answered with its response code and reported through
		/// ServerError.
		/// </summary>
		protected internal override void OnPacketRead(UdpConnectionDataEventArgs e)
		{
			DnsMessage query = new DnsMessage();
			DnsMessage response = new DnsMessage();
			try
			{
				query.Parse(e.Data);
				OnQueryReceived(new DnsQueryEventArgs(e.Connection, query));
				if ((query.Header.OpCode != DnsOpCode.Query) || (query.Queries.Count == 0))
				{
					throw new DnsServerError(DnsError.NotImplemented);
				}
				foreach (DnsRecord question in query.Queries)
				{
					response.Queries.Add(question);
					AnswerQuestion(e.Connection, question, query.Header.IsRecursionDesired, response);
				}
			}
			catch (Exception ex)
			{
				DnsServerError error = ex as DnsServerError;
				bool isResponseCode = (error != null) && (error.ErrorCode > 0) && (error.ErrorCode <= DnsError.NotImplemented);
				response.Header.ResponseCode = isResponseCode ? error.ErrorCode : DnsError.ServerFailure;
				OnServerError(new UdpServerErrorEventArgs(ex));
			}
			response.Header.Id = query.Header.Id;
			response.Header.IsQuery = false;
			response.Header.OpCode = query.Header.OpCode;
			response.Header.IsRecursionDesired = query.Header.IsRecursionDesired;
			response.Header.IsRecursionAvailable = !StringUtils.IsEmpty(Forwarder);
			using (MemoryStream data = new MemoryStream())
			{
				response.Build(data);
				data.Position = 0;
				e.Connection.WriteData(data);
			}
			OnResponseSent(new DnsResponseEventArgs(e.Connection, query, response));
			base.OnPacketRead(e);
		}

		private void AnswerQuestion(UdpUserConnection connection, DnsRecord question, bool recursionDesired, DnsMessage response)
		{
			DnsRecordList records = new DnsRecordList();
			OnGetHandedRecords(new DnsRecordsEventArgs(connection, question.Name, records));
			if (records.Count > 0)
			{
				response.Header.IsAuthoritativeAnswer = true;
				AddHandedAnswers(connection, question.RecordType, records, response);
				return;
			}

			DnsCacheEventArgs cache = new DnsCacheEventArgs(connection, question.Name, question.RecordType);
			OnGetCachedRecords(cache);
			if ((cache.CacheEntry != null) && cache.CacheEntry.IsExpired)
			{
				OnDeleteCachedRecords(new DnsDeleteCacheEventArgs(connection, question.Name, question.RecordType));
				cache.CacheEntry = null;
			}
			// A name found nowhere does not exist, unless the forwarder answers otherwise (NOERROR
			// with no records of the asked type).
			DnsMessage resolved = new DnsMessage();
			resolved.Header.ResponseCode = DnsError.NameError;
			if ((cache.CacheEntry == null) && recursionDesired)
			{
				DnsResolveRecordsEventArgs resolve = new DnsResolveRecordsEventArgs(connection, question.Name, question.RecordType, resolved);
				OnResolveRecords(resolve);
				if (!resolve.Handled)
				{
					ResolveByForwarder(question, resolved);
				}
				if (resolved.Answers.Count > 0)
				{
					DnsCacheEntry entry = new DnsCacheEntry();
					entry.Name = question.Name;
					entry.RecordType = question.RecordType;
					CopyRecords(resolved.Answers, entry.Answers);
					CopyRecords(resolved.NameServers, entry.NameServers);
					CopyRecords(resolved.AdditionalRecords, entry.AdditionalRecords);
					cache.CacheEntry = entry;
					OnAddCachedRecords(cache);
				}
			}
			if (cache.CacheEntry == null)
			{
				response.Header.ResponseCode = resolved.Header.ResponseCode;
				return;
			}
			CopyRecords(cache.CacheEntry.Answers, response.Answers);
			CopyRecords(cache.CacheEntry.NameServers, response.NameServers);
			CopyRecords(cache.CacheEntry.AdditionalRecords, response.AdditionalRecords);
		}

		/// <summary>
		/// Answers with the records of the asked type, following a CNAME to its target's records.
		/// The addresses of the MX and NS targets go to the additional section.
		/// </summary>
		private void AddHandedAnswers(UdpUserConnection connection, int recordType, DnsRecordList records, DnsMessage response)
		{
			for (int level = 0; level < MaxAliasLevel; level++)
			{
				DnsCNAMERecord alias = null;
				foreach (DnsRecord record in records)
				{
					if (record.RecordType == recordType)
					{
						response.Answers.Add(record);
					}
					else if (record is DnsCNAMERecord)
					{
						alias = (DnsCNAMERecord)record;
					}
				}
				if (alias == null)
				{
					break;
				}
				response.Answers.Add(alias);
				records = new DnsRecordList();
				OnGetHandedRecords(new DnsRecordsEventArgs(connection, alias.PrimaryName, records));
			}

			foreach (DnsRecord answer in response.Answers)
			{
				string target = null;
				if (answer is DnsMXRecord)
				{
					target = ((DnsMXRecord)answer).MailServer;
				}
				else if (answer is DnsNSRecord)
				{
					target = ((DnsNSRecord)answer).NameServer;
				}
				if (target != null)
				{
					records = new DnsRecordList();
					OnGetHandedRecords(new DnsRecordsEventArgs(connection, target, records));
					foreach (DnsRecord record in records)
					{
						if (record is DnsARecord)
						{
							response.AdditionalRecords.Add(record);
						}
					}
				}
			}
		}

		private void ResolveByForwarder(DnsRecord question, DnsMessage resolved)
		{
			if (StringUtils.IsEmpty(Forwarder))
			{
				return;
			}
			using (DnsQuery dns = new DnsQuery())
			{
				dns.Server = Forwarder;
				dns.Port = ForwarderPort;
				DnsMessage request = new DnsMessage();
				request.Header.IsRecursionDesired = true;
				request.Queries.Add(question);
				dns.Resolve(request, resolved);
			}
		}

		private static void CopyRecords(DnsRecordList source, DnsRecordList destination)
		{
			foreach (DnsRecord record in source)
			{
				destination.Add(record);
			}
		}

		protected virtual void OnQueryReceived(DnsQueryEventArgs e)
		{
			DnsQueryEventHandler eh = (DnsQueryEventHandler)Events[queryReceived];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		protected virtual void OnResponseSent(DnsResponseEventArgs e)
		{
			DnsResponseEventHandler eh = (DnsResponseEventHandler)Events[responseSent];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		protected virtual void OnResolveRecords(DnsResolveRecordsEventArgs e)
		{
			DnsResolveRecordsEventHandler eh = (DnsResolveRecordsEventHandler)Events[resolveRecords];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		protected virtual void OnGetHandedRecords(DnsRecordsEventArgs e)
		{
			DnsRecordsEventHandler eh = (DnsRecordsEventHandler)Events[getHandedRecords];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		protected virtual void OnGetCachedRecords(DnsCacheEventArgs e)
		{
			DnsCacheEventHandler eh = (DnsCacheEventHandler)Events[getCachedRecords];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		protected virtual void OnAddCachedRecords(DnsCacheEventArgs e)
		{
			DnsCacheEventHandler eh = (DnsCacheEventHandler)Events[addCachedRecords];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		protected virtual void OnDeleteCachedRecords(DnsDeleteCacheEventArgs e)
		{
			DnsDeleteCacheEventHandler eh = (DnsDeleteCacheEventHandler)Events[deleteCachedRecords];
			if (eh != null)
			{
				eh(this, e);
			}
		}

		/// <summary>
		/// The server asked for names that are neither handed nor cached, when the query desires
		/// recursion; empty means such names are not resolved.
		/// </summary>
		[DefaultValue("")]
		public string Forwarder
		{
			get { return forwarder; }
			set { forwarder = value; }
		}

		[DefaultValue(DnsUtils.DefaultDnsPort)]
		public int ForwarderPort
		{
			get { return forwarderPort; }
			set { forwarderPort = value; }
		}

		/// <summary>
		/// Raised for each query parsed, before it is answered.
		/// </summary>
		public event DnsQueryEventHandler QueryReceived
		{
			add { Events.AddHandler(queryReceived, value); }
			remove { Events.RemoveHandler(queryReceived, value); }
		}

		/// <summary>
		/// Raised after the response has been sent.
		/// </summary>
		public event DnsResponseEventHandler ResponseSent
		{
			add { Events.AddHandler(responseSent, value); }
			remove { Events.RemoveHandler(responseSent, value); }
		}

		/// <summary>
		/// Raised for a name that is neither handed nor cached, before the Forwarder is asked; a
		/// handler that fills Response sets Handled.
		/// </summary>
		public event DnsResolveRecordsEventHandler ResolveRecords
		{
			add { Events.AddHandler(resolveRecords, value); }
			remove { Events.RemoveHandler(resolveRecords, value); }
		}

		/// <summary>
		/// Asks for the zone records of a name; handlers add them to Records.
		/// </summary>
		public event DnsRecordsEventHandler GetHandedRecords
		{
			add { Events.AddHandler(getHandedRecords, value); }
			remove { Events.RemoveHandler(getHandedRecords, value); }
		}

		/// <summary>
		/// Asks for the cache entry of a name and type; handlers set CacheEntry.
		/// </summary>
		public event DnsCacheEventHandler GetCachedRecords
		{
			add { Events.AddHandler(getCachedRecords, value); }
			remove { Events.RemoveHandler(getCachedRecords, value); }
		}

		/// <summary>
		/// Hands a new cache entry, in CacheEntry, to be kept.
		/// </summary>
		public event DnsCacheEventHandler AddCachedRecords
		{
			add { Events.AddHandler(addCachedRecords, value); }
			remove { Events.RemoveHandler(addCachedRecords, value); }
		}

		/// <summary>
		/// Tells that the cache entry of a name and type has expired.
		/// </summary>
		public event DnsDeleteCacheEventHandler DeleteCachedRecords
		{
			add { Events.AddHandler(deleteCachedRecords, value); }
			remove { Events.RemoveHandler(deleteCachedRecords, value); }
		}
	}
}
