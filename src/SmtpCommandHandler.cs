/*
 * Signature for handlers given the connection, command name and parsed parameters.
 */
namespace Expand.Net
{
	public delegate void SmtpCommandHandler(
		SmtpCommandConnection connection, 
		string command, 
		TcpCommandParams parameters);
}
