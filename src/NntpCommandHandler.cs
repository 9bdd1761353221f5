namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will a handle NntpCommand event.
	/// </summary>
	public delegate void NntpCommandHandler(NntpCommandConnection connection, string command, TcpCommandParams parameters);
}
