/*
 * Two outcomes for a MAIL FROM sender: accept it or reject it.
 */
namespace Expand.Net
{
	public enum SmtpMailFromAction
	{
		Accept,
		Reject
	}
}
