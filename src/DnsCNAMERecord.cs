namespace Expand.Net
{
	/// <summary>
	/// An alias: Name is the alias, PrimaryName the canonical name.
	/// </summary>
	public class DnsCNAMERecord : DnsRecord
	{
		private string primaryName;

		public DnsCNAMERecord()
		{
			primaryName = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			message.WriteName(PrimaryName);
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			PrimaryName = message.ReadName();
		}

		public override int RecordType
		{
			get { return DnsConstants.CNAME_Type; }
		}

		public string PrimaryName
		{
			get { return primaryName; }
			set { primaryName = value; }
		}
	}
}
