/*
 * Signature for handlers of SMTP connection events, taking sender and arguments.
 */
namespace Expand.Net
{
	public delegate void SmtpConnectionEventHandler(object sender, SmtpConnectionEventArgs e);
}
