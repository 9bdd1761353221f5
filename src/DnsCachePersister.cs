/*
 * Converts a DNS cache entry to and from a list of text lines: the record type, the name, then
 * three blocks for answers, name servers and additional records. Each block is a count line
 * followed by that many record lines. Example: an entry with one answer and no other records gives
 * type, name, "1", the answer line, "0", "0".
 */
using System;

namespace Expand.Net
{
	public class DnsCachePersister
	{
		/// <summary>
		/// Reads one block starting at index and advances index past it; throws if the count line
		/// is missing or fewer lines remain than it announces.
		/// </summary>
		private void LoadRecords(DnsRecordList records, DataStringCollection source, ref int index)
		{
			if (index >= source.Count)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			int count = StringUtils.StrToIntDef(source[index],0);
			index++;
			if (index + count > source.Count)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsRecordPersisterFactory factory = new DnsRecordPersisterFactory();
			while (count-- > 0)
			{
				records.Add(factory.LoadRecord(source[index]));
				index++;
			}
		}

		private void SaveRecords(DnsRecordList records, DataStringCollection destination)
		{
			destination.Add(records.Count.ToString());
			DnsRecordPersisterFactory factory = new DnsRecordPersisterFactory();
			foreach (DnsRecord record in records)
			{
				destination.Add(factory.SaveRecord(record));
			}
		}

		public virtual DnsCacheEntry Load(DataStringCollection source)
		{
			if (source.Count < 2)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}

			DnsCacheEntry result = new DnsCacheEntry();
			int index = 0;
			result.RecordType = DnsUtils.GetRecordTypeInt(source[index]);
			index++;
			result.Name = source[index];
			index++;

			// The blocks must be read in the same order Save writes them.
			LoadRecords(result.Answers,source,ref index);
			LoadRecords(result.NameServers,source,ref index);
			LoadRecords(result.AdditionalRecords,source,ref index);

			return result;
		}

		public virtual void Save(DnsCacheEntry cache, DataStringCollection destination)
        {			
			// Any existing content of destination is discarded first.
			destination.Clear();
			destination.Add(DnsUtils.GetRecordTypeStr(cache.RecordType));
			destination.Add(cache.Name);
			SaveRecords(cache.Answers,destination);
			SaveRecords(cache.NameServers,destination);
			SaveRecords(cache.AdditionalRecords,destination);
		}
	}
}
