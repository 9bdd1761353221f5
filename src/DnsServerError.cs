/*
 * Exception for DNS server errors, carrying an error code; the code-only constructor looks up its
 * message text from DnsError.
 */
using System;

namespace Expand.Net
{
	[Serializable]
	public class DnsServerError : UdpServerError
	{
		public DnsServerError(int errorCode) : base(DnsError.GetMessageText(errorCode), errorCode)
		{
		}

		public DnsServerError(string message, int errorCode) : base(message, errorCode)
		{
		}

		public DnsServerError(string message, int errorCode, Exception exception) : base(message, errorCode, exception)
		{
		}
	}
}
