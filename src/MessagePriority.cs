namespace Expand.Net
{
	/// <summary>
	/// Specifies mail priority.
	/// </summary>
	public enum MessagePriority
    {
		/// <summary>
		/// Indicates low priority E-mail.
		/// </summary>
		Low,

		/// <summary>
		/// Indicates normal priority E-mail.
		/// </summary>
		Normal,

		/// <summary>
		/// Indicates high priority E-mail.
		/// </summary>
		High
	}
}
