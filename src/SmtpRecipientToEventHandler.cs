/*
 * Signature for handlers of RCPT TO events, taking sender and arguments.
 */
namespace Expand.Net
{
	public delegate void SmtpRecipientToEventHandler(object sender, SmtpRecipientToEventArgs e);
}
