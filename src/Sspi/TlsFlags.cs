using System;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The protocols a TLS session may use. UseTLS (zero) leaves the choice to the system's
	/// Schannel defaults; any other flag limits the session to the protocols named, the CLIENT
	/// flags on the client side and the SERVER flags on the server side.
	/// </summary>
	[Flags]
	public enum TlsFlags
	{
		UseTLS = 0,
		SSL3_SERVER = 0x00000010,
		SSL3_CLIENT = 0x00000020,
		TLS1_SERVER = 0x00000040,
		TLS1_CLIENT = 0x00000080,
		TLS1_1_SERVER = 0x00000100,
		TLS1_1_CLIENT = 0x00000200
	}
}
