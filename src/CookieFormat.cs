namespace Expand.Net
{
	/// <summary>
	/// Specifies which cookie format to use.
	/// </summary>
	public enum CookieFormat
	{
		/// <summary>
		/// Specifies the Netscape cookie format.
		/// </summary>
		Netscape,

		/// <summary>
		/// Specifies the RFC 2109 cookie format.
		/// </summary>
		Rfc2109,

		/// <summary>
		/// Specifies the RFC 2965 cookie format.
		/// </summary>
		Rfc2965
	}
}
