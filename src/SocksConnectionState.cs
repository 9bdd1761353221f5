namespace Expand.Net
{
	public enum SocksConnectionState
	{
		/// <summary>
		/// Negotiating with the server about socks version, socks authentication methods, ....
		/// </summary>
		Hello,
		/// <summary>
		/// Only used in UserPass authentication, V.5
		/// </summary>
		Authenticate,
		/// <summary>
		/// When all the negotiation finished and waiting to receive a connect/bind/udpassociate command.
		/// </summary>
		Command,
		/// <summary>
		/// When all the negotiation and creating new connection and bind are over and data is transferring between this proxy and remote host.
		/// </summary>
		Data
	}
}
