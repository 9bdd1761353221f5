using System;

namespace Expand.Net
{
	/// <summary>
	/// Represents permissions.
	/// </summary>
	[Flags()]
	public enum NntpAccessPermission
    {
		/// <summary>
		/// No permission.
		/// </summary>
		None = 0,

		/// <summary>
		/// Permission to read the messages.
		/// </summary>
		Read = 1,

		/// <summary>
		/// Permission to post new message.
		/// </summary>
		Post = 2,

		/// <summary>
		/// Permission to send messages through IHAVE.
		/// </summary>
		IHave = 4
	}
}
