namespace Expand.Net
{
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
}
