namespace Expand.Net
{
	/// <summary>
	/// Specifies which HTTP version to use.
	/// </summary>
	public enum HttpVersion
	{
		/// <summary>
		/// Specifies HTTP/1.0.
		/// </summary>
		Http1_0,
		/// <summary>
		/// Specifies HTTP/1.1.
		/// </summary>
		Http1_1
	}
}
