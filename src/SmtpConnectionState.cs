/*
 * Names the stages of an SMTP session, from connect through DATA.
 */
namespace Expand.Net
{
	public enum SmtpConnectionState
	{
		Connect,
		Helo,
		Mail,
		Rcpt,
		Data
	}
}
