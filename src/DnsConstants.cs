namespace Expand.Net
{
	/// <summary>
	/// The record type codes of RFC 1035, the same values as <see cref="DnsRecordType"/>.
	/// </summary>
	public class DnsConstants
	{
		public const int A_Type = 1;
		public const int NS_Type = 2;
		public const int CNAME_Type = 5;
		public const int SOA_Type = 6;
		public const int PTR_Type = 12;
		public const int MX_Type = 15;
		public const int TXT_Type = 16;

		private DnsConstants()
		{
		}
	}
}
