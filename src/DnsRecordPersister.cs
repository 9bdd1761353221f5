/*
 * Converts single DNS records to and from word lists. Every record line starts with name, record
 * type and TTL. Each subclass creates its own record type, checks the minimum word count, lets the
 * base read the common fields and then reads its own fields in the order its SaveRecord writes
 * them. The record type word is used by DnsRecordPersisterFactory to pick the subclass and is not
 * read back here.
 */
namespace Expand.Net
{
	public abstract class DnsRecordPersister
	{
		/// <summary>
		/// Returns a new empty record of the subclass's type for LoadRecord to fill.
		/// </summary>
		protected abstract DnsRecord CreateRecord();

		/// <summary>
		/// Reads the name from word 0 and the TTL from word 2, with a default of 0; callers must
		/// pass at least three words.
		/// </summary>
		public virtual DnsRecord LoadRecord(string[] parameters)
		{
			DnsRecord result = CreateRecord();
			result.Name = parameters[0];
			result.TTL = StringUtils.StrToInt64Def(parameters[2],0);
			return result;
		}

		/// <summary>
		/// Appends name, type and TTL in the order LoadRecord reads them; subclasses append their
		/// own fields after these three.
		/// </summary>
		public virtual void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			destination.Add(record.Name);
			destination.Add(DnsUtils.GetRecordTypeStr(record.RecordType));
			destination.Add(record.TTL.ToString());
		}
	}

	public class DnsARecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsARecord();
		}

		/// <summary>
		/// Needs a fourth word for the address; the cast holds because CreateRecord returned a
		/// DnsARecord.
		/// </summary>
		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 4)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsARecord result = (DnsARecord)base.LoadRecord(parameters);
			result.IPAddress = parameters[3];
			return result;
		}

		/// <summary>
		/// The cast throws if a record of another class is passed; the factory selects this
		/// persister only for a DnsARecord.
		/// </summary>
		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			destination.Add(((DnsARecord)record).IPAddress);
		}
	}

	public class DnsNSRecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsNSRecord();
		}

		/// <summary>
		/// Word 3 holds the name server host.
		/// </summary>
		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 4)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsNSRecord result = (DnsNSRecord)base.LoadRecord(parameters);
			result.NameServer = parameters[3];
			return result;
		}

		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			destination.Add(((DnsNSRecord)record).NameServer);
		}
	}

	public class DnsCNAMERecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsCNAMERecord();
		}

		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 4)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsCNAMERecord result = (DnsCNAMERecord)base.LoadRecord(parameters);
			result.PrimaryName = parameters[3];
			return result;
		}

		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			destination.Add(((DnsCNAMERecord)record).PrimaryName);
		}
	}

	public class DnsSOARecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsSOARecord();
		}

		/// <summary>
		/// Needs ten words: the three common ones plus server, mailbox, serial, refresh, retry,
		/// expiration and minimum TTL, with the numbers defaulting to 0.
		/// </summary>
		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 10)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsSOARecord result = (DnsSOARecord)base.LoadRecord(parameters);
			result.PrimaryNameServer = parameters[3];
			result.ResponsibleMailbox = parameters[4];
			result.SerialNumber = StringUtils.StrToInt64Def(parameters[5],0);
			result.RefreshInterval = StringUtils.StrToInt64Def(parameters[6],0);
			result.RetryInterval = StringUtils.StrToInt64Def(parameters[7],0);
			result.ExpirationLimit = StringUtils.StrToInt64Def(parameters[8],0);
			result.MinimumTTL = StringUtils.StrToInt64Def(parameters[9],0);
			return result;
		}

		/// <summary>
		/// Writes the seven SOA fields in the order, word 3 to word 9, that LoadRecord reads them.
		/// </summary>
		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			DnsSOARecord soaRecord = (DnsSOARecord)record;
			destination.Add(soaRecord.PrimaryNameServer);
			destination.Add(soaRecord.ResponsibleMailbox);
			destination.Add(soaRecord.SerialNumber.ToString());
			destination.Add(soaRecord.RefreshInterval.ToString());
			destination.Add(soaRecord.RetryInterval.ToString());
			destination.Add(soaRecord.ExpirationLimit.ToString());
			destination.Add(soaRecord.MinimumTTL.ToString());
		}
	}

	public class DnsPTRRecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsPTRRecord();
		}

		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 4)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsPTRRecord result = (DnsPTRRecord)base.LoadRecord(parameters);
			result.DomainName = parameters[3];
			return result;
		}

		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			destination.Add(((DnsPTRRecord)record).DomainName);
		}

	}

	public class DnsMXRecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsMXRecord();
		}

		/// <summary>
		/// Needs five words: preference at word 3 and mail server at word 4. Preference defaults to
		/// 1 rather than 0.
		/// </summary>
		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 5)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsMXRecord result = (DnsMXRecord)base.LoadRecord(parameters);
			result.Preference = StringUtils.StrToIntDef(parameters[3],1);
			result.MailServer = parameters[4];
			return result;
		}

		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			DnsMXRecord mxRecord = (DnsMXRecord)record;
			destination.Add(mxRecord.Preference.ToString());
			destination.Add(mxRecord.MailServer);
		}

	}

	public class DnsTXTRecordPersister : DnsRecordPersister
	{
		protected override DnsRecord CreateRecord()
		{
			return new DnsTXTRecord();
		}

		/// <summary>
		/// The text is a single word, so text with spaces must arrive quoted; the factory adds the
		/// quotes on save.
		/// </summary>
		public override DnsRecord LoadRecord(string[] parameters)
		{
			if (parameters.Length < 4)
			{
				throw new DnsServerError(DnsError.BadMessageFormatIncompletedHeader);
			}
			DnsTXTRecord result = (DnsTXTRecord)base.LoadRecord(parameters);
			result.Text = parameters[3];
			return result;
		}

		public override void SaveRecord(DnsRecord record, DataStringCollection destination)
		{
			base.SaveRecord(record,destination);
			destination.Add(((DnsTXTRecord)record).Text);
		}
	}
}
