namespace Expand.Net
{
	/// <summary>
	/// Specifies which parse method to use.
	/// </summary>
	public enum ParseMethod
	{
		/// <summary>
		/// Parse all tags.
		/// </summary>
		All,

		/// <summary>
		/// Parse only html code.
		/// </summary>
		TagsOnly,

		/// <summary>
		/// Parse only text.
		/// </summary>
		TextOnly
	}
}
