using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// A DNS message in the RFC 1035 wire format: the header, the questions (Queries) and the
	/// answer, authority (NameServers) and additional sections.
	/// </summary>
	public class DnsMessage
	{
		private const int MaxPointerJumps = 64;

		private DnsMessageHeader header;
		private DnsRecordList queries;
		private DnsRecordList answers;
		private DnsRecordList nameServers;
		private DnsRecordList additionalRecords;

		// Only set while Build runs: the message written so far and the offsets of the names in it,
		// which later names point at (name compression).
		private MemoryStream writeData;
		private Hashtable nameOffsets;

		// Only set while Parse runs.
		private byte[] readData;
		private int readPos;

		public DnsMessage()
		{
			header = new DnsMessageHeader();
			queries = new DnsRecordList();
			answers = new DnsRecordList();
			nameServers = new DnsRecordList();
			additionalRecords = new DnsRecordList();
		}

		public void Clear()
		{
			Header.Clear();
			Queries.Clear();
			Answers.Clear();
			NameServers.Clear();
			AdditionalRecords.Clear();
		}

		public void Build(Stream stream)
		{
			writeData = new MemoryStream();
			nameOffsets = new Hashtable();
			try
			{
				WriteInt16(Header.Id);
				int flags = ((int)Header.OpCode & 0xF) << 11 | (Header.ResponseCode & 0xF);
				if (!Header.IsQuery) flags |= 0x8000;
				if (Header.IsAuthoritativeAnswer) flags |= 0x400;
				if (Header.IsRecursionDesired) flags |= 0x100;
				if (Header.IsRecursionAvailable) flags |= 0x80;
				WriteInt16(flags);
				WriteInt16(Queries.Count);
				WriteInt16(Answers.Count);
				WriteInt16(NameServers.Count);
				WriteInt16(AdditionalRecords.Count);
				foreach (DnsRecord query in Queries)
				{
					WriteName(query.Name);
					WriteInt16(query.RecordType);
					WriteInt16((int)query.RecordClass);
				}
				BuildRecords(Answers);
				BuildRecords(NameServers);
				BuildRecords(AdditionalRecords);
				writeData.WriteTo(stream);
			}
			finally
			{
				writeData = null;
				nameOffsets = null;
			}
		}

		private void BuildRecords(DnsRecordList records)
		{
			foreach (DnsRecord record in records)
			{
				WriteName(record.Name);
				WriteInt16(record.RecordType);
				WriteInt16((int)record.RecordClass);
				WriteInt32(record.TTL);
				// RDLENGTH is written once the data is, at the place kept here.
				long lengthPos = writeData.Position;
				WriteInt16(0);
				record.BuildData(this);
				long endPos = writeData.Position;
				writeData.Position = lengthPos;
				WriteInt16((int)(endPos - lengthPos - 2));
				writeData.Position = endPos;
			}
		}

		/// <summary>
		/// Reads the message from the stream's position to its end. What the message held before
		/// is cleared first; questions and records of types this library does not know are skipped.
		/// </summary>
		public void Parse(Stream stream)
		{
			Clear();
			MemoryStream source = new MemoryStream();
			stream.CopyTo(source);
			readData = source.ToArray();
			readPos = 0;
			try
			{
				Header.Id = ReadInt16();
				int flags = ReadInt16();
				Header.IsQuery = (flags & 0x8000) == 0;
				Header.OpCode = (DnsOpCode)((flags >> 11) & 0xF);
				Header.IsAuthoritativeAnswer = (flags & 0x400) != 0;
				Header.IsRecursionDesired = (flags & 0x100) != 0;
				Header.IsRecursionAvailable = (flags & 0x80) != 0;
				Header.ResponseCode = flags & 0xF;
				int queryCount = ReadInt16();
				int answerCount = ReadInt16();
				int nameServerCount = ReadInt16();
				int additionalCount = ReadInt16();
				while (queryCount-- > 0)
				{
					string name = ReadName();
					DnsRecord query = DnsRecord.CreateRecord(ReadInt16());
					int recordClass = ReadInt16();
					if (query != null)
					{
						query.Name = name;
						query.RecordClass = (DnsRecordClass)recordClass;
						Queries.Add(query);
					}
				}
				ParseRecords(Answers, answerCount);
				ParseRecords(NameServers, nameServerCount);
				ParseRecords(AdditionalRecords, additionalCount);
			}
			finally
			{
				readData = null;
			}
		}

		private void ParseRecords(DnsRecordList records, int count)
		{
			while (count-- > 0)
			{
				string name = ReadName();
				DnsRecord record = DnsRecord.CreateRecord(ReadInt16());
				int recordClass = ReadInt16();
				long ttl = ReadInt32();
				int length = ReadInt16();
				CheckRead(length);
				int endPos = readPos + length;
				if (record != null)
				{
					record.Name = name;
					record.RecordClass = (DnsRecordClass)recordClass;
					record.TTL = ttl;
					record.ParseData(this, length);
					records.Add(record);
				}
				readPos = endPos;
			}
		}

		#region Wire format helpers for the records

		internal void WriteBytes(byte[] bytes)
		{
			writeData.Write(bytes, 0, bytes.Length);
		}

		internal void WriteInt16(int value)
		{
			writeData.WriteByte((byte)(value >> 8));
			writeData.WriteByte((byte)value);
		}

		internal void WriteInt32(long value)
		{
			WriteInt16((int)(value >> 16) & 0xFFFF);
			WriteInt16((int)value & 0xFFFF);
		}

		/// <summary>
		/// Writes the labels of the name until a rest of it that was written before, which is
		/// replaced by a pointer to it. Example: "mail.test" after "test" gives "mail" and a pointer.
		/// </summary>
		internal void WriteName(string name)
		{
			string rest = name.TrimEnd('.');
			while (rest.Length > 0)
			{
				string key = rest.ToLower(CultureInfo.InvariantCulture);
				if (nameOffsets.Contains(key))
				{
					WriteInt16(0xC000 | (int)nameOffsets[key]);
					return;
				}
				// A pointer has 14 bits, so later parts of a long message are not pointed at.
				if (writeData.Position < 0x4000)
				{
					nameOffsets[key] = (int)writeData.Position;
				}
				int p = rest.IndexOf('.');
				byte[] label = Encoding.ASCII.GetBytes(p < 0 ? rest : rest.Substring(0, p));
				if ((label.Length == 0) || (label.Length > 63))
				{
					throw new DnsServerError(DnsError.BadMessageFormat);
				}
				writeData.WriteByte((byte)label.Length);
				WriteBytes(label);
				rest = p < 0 ? string.Empty : rest.Substring(p + 1);
			}
			writeData.WriteByte(0);
		}

		private void CheckRead(int count)
		{
			if ((count < 0) || (readPos + count > readData.Length))
			{
				throw new DnsServerError(DnsError.BadMessageFormat);
			}
		}

		internal byte[] ReadBytes(int count)
		{
			CheckRead(count);
			byte[] result = new byte[count];
			Array.Copy(readData, readPos, result, 0, count);
			readPos += count;
			return result;
		}

		internal int ReadInt16()
		{
			CheckRead(2);
			int result = readData[readPos] << 8 | readData[readPos + 1];
			readPos += 2;
			return result;
		}

		internal long ReadInt32()
		{
			long high = ReadInt16();
			return (high << 16) + ReadInt16();
		}

		/// <summary>
		/// Reads a name, following compression pointers; the read position ends after the first
		/// pointer, or after the name when it has none.
		/// </summary>
		internal string ReadName()
		{
			StringBuilder result = new StringBuilder();
			int endPos = -1;
			int jumps = 0;
			while (true)
			{
				int length = ReadBytes(1)[0];
				if (length == 0)
				{
					break;
				}
				if ((length & 0xC0) == 0xC0)
				{
					int offset = (length & 0x3F) << 8 | ReadBytes(1)[0];
					if (endPos < 0)
					{
						endPos = readPos;
					}
					if (++jumps > MaxPointerJumps)
					{
						throw new DnsServerError(DnsError.BadMessageFormat);
					}
					readPos = offset;
					continue;
				}
				if (result.Length > 0)
				{
					result.Append('.');
				}
				result.Append(Encoding.ASCII.GetString(ReadBytes(length)));
			}
			if (endPos >= 0)
			{
				readPos = endPos;
			}
			return result.ToString();
		}

		#endregion

		public DnsMessageHeader Header
		{
			get { return header; }
		}

		public DnsRecordList Queries
		{
			get { return queries; }
		}

		public DnsRecordList Answers
		{
			get { return answers; }
		}

		/// <summary>
		/// The authority section.
		/// </summary>
		public DnsRecordList NameServers
		{
			get { return nameServers; }
		}

		public DnsRecordList AdditionalRecords
		{
			get { return additionalRecords; }
		}
	}
}
