/*
 * Signature for handlers of message-received events, taking sender and arguments.
 */
namespace Expand.Net
{
	public delegate void SmtpMessageReceivedEventHandler(object sender, SmtpMessageReceivedEventArgs e);
}
