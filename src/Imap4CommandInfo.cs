namespace Expand.Net
{
	/// <summary>
	/// Defines a descriptor class that stores command execution handler methods 
	/// for the IMAP4 command.
	/// </summary>
	public class Imap4CommandInfo : TcpCommandInfo
	{
		private Imap4CommandHandler handler;
		private string tag;

		public Imap4CommandInfo(string name, Imap4CommandHandler handler)
			: base(name) 
		{
			this.tag = string.Empty;
			this.handler = handler;
		}

		public Imap4CommandInfo(string tag, string name, Imap4CommandHandler handler) 
			: base(name) 
		{
			this.tag = tag;
			this.handler = handler;
		}

		/// <summary>
		/// The handler is only ever invoked with IMAP4 connection and parameter types. Any other
		/// types fail the cast with an exception.
		/// </summary>
		public override void Execute(CommandConnection connection, TcpCommandParams parameters)
		{
			this.handler((Imap4CommandConnection)connection, (Imap4CommandParams)parameters);
		}

		/// <summary>
		/// Specifies the command tag. A client created string to identify the commands.
		/// </summary>
		public string Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}
	}
}
