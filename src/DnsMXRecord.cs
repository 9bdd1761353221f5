/*
 * An MX record whose data is a 16-bit preference followed by the mail server's host name.
 */
namespace Expand.Net
{
	/// <summary>
	/// A mail exchanger; a lower Preference is tried first.
	/// </summary>
	public class DnsMXRecord : DnsRecord
	{
		private int preference;
		private string mailServer;

		public DnsMXRecord()
		{
			mailServer = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			// WriteName may compress the host name into a pointer to a name written earlier in the
			// message.
			message.WriteInt16(Preference);
			message.WriteName(MailServer);
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			// Fields are read in the order BuildData writes them; ReadName follows any compression
			// pointer.
			Preference = message.ReadInt16();
			MailServer = message.ReadName();
		}

		public override int RecordType
		{
			get { return DnsConstants.MX_Type; }
		}

		public int Preference
		{
			get { return preference; }
			set { preference = value; }
		}

		public string MailServer
		{
			get { return mailServer; }
			set { mailServer = value; }
		}
	}
}
