using System;

namespace Expand.Net
{
	/// <summary>
	/// Specifies the SMTP 5xx error reply that should cause automatic deletion of 
	/// an e-mail address.
	/// </summary>
	[Flags()]
	public enum BounceDeleteFlags
	{
		/// <summary>
		/// Do not use automatic deletion.
		/// </summary>
		None = 0,

		/// <summary>
		/// Use automatic deletion for temporarily failures (4xx SMTP reply).
		/// </summary>
		TemporaryFailed = 1,

		/// <summary>
		/// Use automatic deletion for blocked senders.
		/// </summary>
		Blocked = 2,

		/// <summary>
		/// Use automatic deletion for failures (5xx SMTP reply except for 550).
		/// </summary>
		Failed = 4,

		/// <summary>
		/// Use automatic deletion for unknown 5xx SMTP replies.
		/// </summary>
		Unknown = 8,

		/// <summary>
		/// Use automatic deletion for any 4xx/5xx SMTP reply.
		/// </summary>
		All = TemporaryFailed | Blocked | Failed | Unknown
	}
}
