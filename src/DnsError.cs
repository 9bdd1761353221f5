namespace Expand.Net
{
	/// <summary>
	/// Error codes of the DNS server. Codes 1 to 4 are RFC 1035 response codes, so the server
	/// sends them back as they are; any other code is answered as a server failure.
	/// </summary>
	public class DnsError
	{
		public const int BadMessageFormat = 1;
		public const int ServerFailure = 2;
		public const int NameError = 3;
		public const int NotImplemented = 4;
		public const int BadMessageFormatIncompletedHeader = -400;

		private DnsError()
		{
		}

		public static string GetMessageText(int errorCode)
		{
			switch (errorCode)
			{
				case BadMessageFormat :
					return "Bad message format";
				case ServerFailure :
					return "Server failure";
				case NameError :
					return "The domain name does not exist";
				case NotImplemented :
					return "The query kind is not implemented";
				case BadMessageFormatIncompletedHeader :
					return "Bad message format: incompleted header";
				default :
					return "Unknown DNS error " + errorCode.ToString();
			}
		}
	}
}
