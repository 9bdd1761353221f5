using System;

namespace Expand.Net
{
	/// <summary>
	/// Specifies the attributes of a IMAP4 mail box.
	/// </summary>
	[Flags()]
	public enum Imap4MailBoxAttributes
	{
		/// <summary>
		/// Undefined attribute.
		/// </summary>
		None = 0,

		/// <summary>
		/// The mail box cannot hold messages.
		/// </summary>
		Noinferiors = 1,

		/// <summary>
		/// The IMAP4 server won't let the mail box be selected.
		/// </summary>
		Noselect = 2,

		/// <summary>
		/// The IMAP4 server believes the mail box is 'interesting' and recommend it for selection.
		/// </summary>
		Marked = 4,

		/// <summary>
		/// The IMAP4 server believes the mail box has no new messages and is not recommended for selection.
		/// </summary>
		Unmarked = 8
	}
}
