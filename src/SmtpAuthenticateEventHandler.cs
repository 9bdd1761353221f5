/*
 * Signature for handlers of SMTP authentication events, taking sender and arguments.
 */
namespace Expand.Net
{
	public delegate void SmtpAuthenticateEventHandler(object sender, SmtpAuthenticateEventArgs e);
}
