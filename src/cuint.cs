using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Expand.Net
{
	#region Delegates

	public delegate void ParseTableCellTagEventHandler(object sender, ParseTableCellTagEventArgs e);
	public delegate void ParseTableEventHandler(object sender, ParseTableEventArgs e);
	public delegate void ParseTableRowEventHandler(object sender, ParseTableRowEventArgs e);
	public delegate void ParseTagEventHandler(object sender, ParseTagEventArgs e);
	public delegate void Pop3AuthenticateEventHandler(object sender, Pop3AuthenticateEventArgs e);
	
	/// <summary>
	/// Command handlers receive the connection itself rather than a sender object, so a handler can
	/// act on the session directly.
	/// </summary>
	public delegate void Pop3CommandHandler(
		Pop3CommandConnection connection, 
		string command, 
		TcpCommandParams parameters);

	public delegate void Pop3ConnectionEventHandler(object sender, Pop3ConnectionEventArgs e);
	public delegate void Pop3DeleteEventHandler(object sender, Pop3DeleteEventArgs e);
	public delegate void Pop3LoadMessageEventHandler(object sender, Pop3LoadMessageEventArgs e);
	public delegate void Pop3MailBoxEventHandler(object sender, Pop3MailBoxEventArgs e);
	public delegate void Pop3RetrieveEventHandler(object sender, Pop3RetrieveEventArgs e);

	#endregion

	#region Enums

	/// <summary>
	/// UseBoth tries SASL first and falls back to POP3 authentication.
	/// </summary>
	public enum Pop3AuthMode
	{
		/// <summary>
		/// use POP3 authentication.
		/// </summary>
		UsePOPAuth,
		/// <summary>
		/// use SASL authentication.
		/// </summary>
		UseSASL,
		/// <summary>
		/// use SASL then fallback to POP3 authentication if it is not supported by neither server or client.
		/// </summary>
		UseBoth
	}

	/// <summary>
	/// Sessions move through these states in declared order: Authorization, then Transaction, then
	/// Update.
	/// </summary>
	public enum Pop3ConnectionState
	{
		Authorization,
		Transaction,
		Update
	}

	/// <summary>
	/// This enum is not marked as flags, yet its values are single high bits; combining them with
	/// OR yields a value that matches no named member.
	/// </summary>
	public enum RevocationFlags
	{
		None = 0,
		CheckEndOnly = 0x10000000,
		CheckAll = 0x20000000,
		ExcludeRoot = 0x40000000
	}

	internal enum SymbolType
	{
		DontCare,
		Quote,
		Delimiter,
		WhiteSpace
	}

	/// <summary>
	/// None is zero and therefore the default value for an uninitialized field.
	/// </summary>
	public enum RssTextEncoding
	{
		None = 0,
		UseCData
	}

	public enum RssVersion
	{
		/// <summary>
		/// Rss091 is zero and therefore the default version for an uninitialized field.
		/// </summary>
		Rss091 = 0,
		Rss092,
		Rss20
	}

	#region Debug Enums

	namespace Debug
	{
		public enum LogEntryDirection
		{
			Enter,
			Leave,
			Inside
		}
	}

	#endregion

	#endregion
}
