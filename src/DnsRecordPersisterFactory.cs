/*
 * Picks the persister for a record, either from the type word of a text line or from the record's
 * class, and turns records into single space-separated lines and back. Unsupported types throw
 * DnsServerError.
 */
using System;

namespace Expand.Net
{
	public class DnsRecordPersisterFactory
	{
		/// <summary>
		/// The type word is upper-cased first, so "mx" and "MX" select the same persister.
		/// </summary>
		protected virtual DnsRecordPersister CreatePersister(string[] parameters)
		{
			int type = DnsUtils.GetRecordTypeInt(StringUtils.UpperCase(parameters[1]));
			if (DnsConstants.A_Type == type)
			{
				return new DnsARecordPersister();
			} 
			else if (DnsConstants.NS_Type == type)
			{
				return new DnsNSRecordPersister();
			} 
			else if (DnsConstants.CNAME_Type == type)
			{
				return new DnsCNAMERecordPersister();
			} 
			else if (DnsConstants.SOA_Type == type)
			{
				return new DnsSOARecordPersister();
			} 
			else if (DnsConstants.PTR_Type == type)
			{
				return new DnsPTRRecordPersister();
			} 
			else if (DnsConstants.MX_Type == type)
			{
				return new DnsMXRecordPersister();
			} 
			else if (DnsConstants.TXT_Type == type)
			{
				return new DnsTXTRecordPersister();
			} 
			else
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
		}

		/// <summary>
		/// Chooses by the record's run-time class; records of any other class throw.
		/// </summary>
		protected virtual DnsRecordPersister CreatePersister(DnsRecord record)
		{
			if (record is DnsARecord)
			{
				return new DnsARecordPersister();
			} 
			else if (record is DnsNSRecord)
			{
				return new DnsNSRecordPersister();
			} 
			else if (record is DnsCNAMERecord)
			{
				return new DnsCNAMERecordPersister();
			}
			else if (record is DnsSOARecord)
			{
				return new DnsSOARecordPersister();
			}
			else if (record is DnsPTRRecord)
			{
				return new DnsPTRRecordPersister();
			}
			else if (record is DnsMXRecord)
			{
				return new DnsMXRecordPersister();
			}
			else if (record is DnsTXTRecord)
			{
				return new DnsTXTRecordPersister();
			}
			else
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
		}

		/// <summary>
		/// Joins words with single spaces, wrapping any word that contains a space in double
		/// quotes. Example: host, TXT, 3600, "a b" gives host TXT 3600 "a b".
		/// </summary>
		protected virtual string ProduceRecordString(DataStringCollection list)
		{
			string result = string.Empty;
			foreach (string item in list)
			{
				if (item.IndexOf(' ') > -1)
				{
					result = result + '"' + item + '"' + ' ';
				} 
				else 
				{
					result = result + item + ' ';
				}
			}
			return result.Trim();
		}

		public DnsRecord LoadRecord(string source)
		{
			// Splits the line into words, keeping quoted words together; at least name, type and
			// TTL must be present.
			string[] parameters = StringUtils.ExtractQuotedWords(source);
			if (parameters.Length < 3)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			return CreatePersister(parameters).LoadRecord(parameters);
		}

		public string SaveRecord(DnsRecord record)
		{
			DnsRecordPersister persister = CreatePersister(record);
			DataStringCollection parameters = new DataStringCollection();
			persister.SaveRecord(record,parameters);
			return ProduceRecordString(parameters);
		}
	}
}
