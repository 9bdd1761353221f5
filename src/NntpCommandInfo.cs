namespace Expand.Net
{
	/// <summary>
	/// Defines a descriptor class that stores the execution handler method of an NNTP command.
	/// </summary>
	public class NntpCommandInfo : TcpCommandInfo
	{
		private NntpCommandHandler handler;

		public NntpCommandInfo(string name, NntpCommandHandler handler)
			: base(name)
		{
			this.handler = handler;
		}

		/// <summary>
		/// The connection must be an NntpCommandConnection; any other type makes the cast throw.
		/// </summary>
		public override void Execute(CommandConnection connection, TcpCommandParams parameters)
		{
			handler((NntpCommandConnection)connection, Name, parameters);
		}
	}
}
