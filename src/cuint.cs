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

	/// <summary>
	/// Receives the connection and a data context rather than the usual sender and event args pair.
	/// </summary>
	public delegate void ProcessDataEventHandler(
		CommandConnection connection,
		ProcessDataContext context);

	public delegate void RelayMessageEventHandler(object sender, RelayMessageEventArgs e);
	public delegate void ResolveMxEventHandler(object sender, ResolveMxEventArgs e);
	public delegate void ResponseSentEventHandler(object sender, ResponseSentEventArgs e);
	public delegate void ServerErrorEventHandler(object sender, ServerErrorEventArgs e);
	public delegate void SmtpAuthenticateEventHandler(object sender, SmtpAuthenticateEventArgs e);

	public delegate void SmtpCommandHandler(
		SmtpCommandConnection connection, 
		string command, 
		TcpCommandParams parameters);

	public delegate void SmtpConnectionEventHandler(object sender, SmtpConnectionEventArgs e);
	public delegate void SmtpMailFromEventHandler(object sender, SmtpMailFromEventArgs e);
	public delegate void SmtpMessageReceivedEventHandler(object sender, SmtpMessageReceivedEventArgs e);
	public delegate void SmtpRecipientToEventHandler(object sender, SmtpRecipientToEventArgs e);
	public delegate void SocketProgressEventHandler(object sender, SocketProgressEventArgs e);
	public delegate void TcpListEventHandler(object sender, TcpListEventArgs e);
	public delegate void TcpTextEventHandler(object sender, TcpTextEventArgs e);
	public delegate void UdpPacketEventHandler(object sender, UdpPacketEventArgs e);
	public delegate void UpdateCookieEventHandler(object sender, UpdateCookieEventArgs args);
	public delegate void ValidationMessageEventHandler(object sender, ValidationMessageEventArgs e);
	public delegate void ValidationSentEventHandler(object sender, ValidationSentEventArgs e);

	public delegate void VerifyClientEventHandler(Object sender, VerifyClientEventArgs e);
	public delegate void VerifyPeerEventHandler(object sender, VerifyPeerEventArgs e);
	public delegate void WebDavPropertyEventHandler(object sender, WebDavPropertyEventArgs e);

	#endregion

	#region Enums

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

	/// <summary>
	/// ExplicitAllow and ExplicitRequire both begin unencrypted; they differ in whether a client
	/// that never upgrades may keep going.
	/// </summary>
	public enum ServerTlsMode
	{
		/// <summary>
		/// Doesn't Support TLS.
		/// </summary>
		None,
		/// <summary>
		/// Implicit TLS/SSL.
		/// </summary>
		Implicit,
		/// <summary>
		/// Explicit TLS/SSL, Allows non-TLS/SSL connections.
		/// </summary>
		ExplicitAllow,
		/// <summary>
		/// Explicit TLS/SSL, Don't allow non-TLS/SSL connections.
		/// </summary>
		ExplicitRequire
	}

	/// <summary>
	/// Replace discards all existing flags, while Add and Remove change only the named flags.
	/// </summary>
	public enum SetFlagsMethod
	{
		/// <summary>
		/// Overrides all the flags with the new value.
		/// </summary>
		Replace,
		/// <summary>
		/// Adds the new flag value to the existing flags.
		/// </summary>
		Add,
		/// <summary>
		/// Removes the specified flag from the existing flags.
		/// </summary>
		Remove
	}

	/// <summary>
	/// Declared in the order of an SMTP exchange: connect, greeting, sender, recipients, then
	/// message data.
	/// </summary>
	public enum SmtpConnectionState
	{
		Connect,
		Helo,
		Mail,
		Rcpt,
		Data
	}

	public enum SmtpMailDataAction
	{
		Ok,
		MailBoxFull,
		SystemFull,
		ProcessingError,
		TransactionFailed
	}

	public enum SmtpMailFromAction
	{
		Accept,
		Reject
	}

	public enum SmtpRcptToAction
	{
		AddressOk,
		RelayDenied,
		BadAddress,
		Forward,
		NotForward,
		TooManyAddresses,
		Disabled
	}

	public enum SocksConnectionState
	{
		/// <summary>
		/// Negotiating with the server about socks version, socks authentication methods, ....
		/// </summary>
		Hello,
		/// <summary>
		/// Only used in UserPass autentication, V.5
		/// </summary>
		Authenticate,
		/// <summary>
		/// When all the negotiation finished and waiting to receive a connect/bind/udpassociate command.
		/// </summary>
		Command,
		/// <summary>
		/// When all the negotiation and creating new connection and bind are over and data is transfereing between this proxy and remote host.
		/// </summary>
		Data
	}

	internal enum SymbolType
	{
		DontCare,
		Quote,
		Delimiter,
		WhiteSpace
	}

	/// <summary>
	/// Default is the first member, so an uninitialized WebDavDepth field is Default rather than
	/// any explicit depth.
	/// </summary>
	public enum WebDavDepth
	{
		Default,
		ResourceOnly,
		ResourceAndChildren,
		Infinity
	}

	public enum WebDavLockScope
	{
		Exclusive,
		Shared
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
