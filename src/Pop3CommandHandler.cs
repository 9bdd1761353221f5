/*
 * Signature of the server's command and AUTH continuation handlers.
 */
namespace Expand.Net
{
	/// <summary>
	/// Errors are thrown; nothing is returned.
	/// </summary>
	public delegate void Pop3CommandHandler(
		Pop3CommandConnection connection,
		string command,
		TcpCommandParams parameters);
}
