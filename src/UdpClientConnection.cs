using System.Net;
using System.Net.Sockets;

namespace Expand.Net
{
	/// <summary>
	/// Blocking UDP connection of a client to one server.
	/// </summary>
	public class UdpClientConnection : UdpConnection
	{
		/// <summary>
		/// Binds a socket at LocalBinding and makes the server the peer of the datagrams sent.
		/// </summary>
		public void Open(IPAddress ip, int port)
		{
			CreateSocket(SocketType.Dgram, ProtocolType.Udp);
			NetworkStream.Bind(GetBindingIPAddress(LocalBinding), 0);
			NetworkStream.SetPeerInfo(ip, port);
			SetActive(true);
			NetworkStream.StreamReady();
		}
	}
}
