/*
 * An A record whose data is the four address bytes, turned to and from dotted text.
 */
namespace Expand.Net
{
	/// <summary>
	/// An IPv4 host address.
	/// </summary>
	public class DnsARecord : DnsRecord
	{
		private string ipAddress;

		public DnsARecord()
		{
			ipAddress = string.Empty;
		}

		internal override void BuildData(DnsMessage message)
		{
			// The parsed address bytes are written as they are; DnsMessage fills in RDLENGTH
			// afterwards.
			message.WriteBytes(System.Net.IPAddress.Parse(IPAddress).GetAddressBytes());
		}

		internal override void ParseData(DnsMessage message, int length)
		{
			// length is not used; ParseRecords moves to the end of the data anyway.
			IPAddress = new System.Net.IPAddress(message.ReadBytes(4)).ToString();
		}

		public override int RecordType
		{
			get { return DnsConstants.A_Type; }
		}

		public string IPAddress
		{
			get { return ipAddress; }
			set { ipAddress = value; }
		}
	}
}
