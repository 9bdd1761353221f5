using System;

namespace Expand.Net
{
	/// <summary>
	/// Message status.
	/// </summary>
	[Flags()]
	public enum MailMessageFlags
	{
		/// <summary>
		/// No flag.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// The message is answered.
		/// </summary>
		Answered = 0x1,

		/// <summary>
		/// The message is flagged.
		/// </summary>
		Flagged = 0x2,

		/// <summary>
		/// The message is marked as deleted.
		/// </summary>
		Deleted = 0x4,

		/// <summary>
		/// The message has been read.
		/// </summary>
		Seen = 0x8,

		/// <summary>
		/// The message is marked as a draft.
		/// </summary>
		Draft = 0x10,

		/// <summary>
		/// The message is new or recent.
		/// </summary>
		Recent = 0x20
	}
}
