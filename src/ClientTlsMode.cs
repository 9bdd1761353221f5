namespace Expand.Net
{
	/// <summary>
	/// Specifies how to handle different TLS/SSL methods.
	/// </summary>
	public enum ClientTlsMode
	{
		/// <summary>
		/// Do not utilize TLS/SSL.
		/// </summary>
		None,

		/// <summary>
		/// Automatic. Possible to use explicit and implicit mode.
		/// </summary>
		Automatic,

		/// <summary>
		/// Only use implicit mode.
		/// </summary>
		Implicit,

		/// <summary>
		/// Only use explicit mode.
		/// </summary>
		Explicit
	}
}
