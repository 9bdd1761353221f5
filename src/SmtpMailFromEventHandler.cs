/*
 * Signature for handlers of MAIL FROM events, taking sender and arguments.
 */
namespace Expand.Net
{
	public delegate void SmtpMailFromEventHandler(object sender, SmtpMailFromEventArgs e);
}
