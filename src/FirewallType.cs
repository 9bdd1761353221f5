namespace Expand.Net
{
	/// <summary>
	/// Indicates the kind of connections to make through the firewall server.
	/// </summary>
	public enum FirewallType
	{
		/// <summary>
		/// Create SOCKS4 connections.
		/// </summary>
		Socks4,

		/// <summary>
		/// Create SOCKS5 connections.
		/// </summary>
		Socks5
	}
}
