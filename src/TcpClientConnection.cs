using System.Net;
using System.Net.Sockets;

namespace Expand.Net
{
	/// <summary>
	/// Blocking TCP connection to a server.
	/// </summary>
	public class TcpClientConnection : TcpConnection
	{
		/// <summary>
		/// Connects from LocalBinding, when set, and completes the stream's session, such as the
		/// TLS handshake, before returning.
		/// </summary>
		public void Open(IPAddress ip, int port)
		{
			CreateSocket(SocketType.Stream, ProtocolType.Tcp);
			if (!StringUtils.IsEmpty(LocalBinding))
			{
				NetworkStream.Bind(GetBindingIPAddress(LocalBinding), 0);
			}
			NetworkStream.Connect(ip, port);
			SetActive(true);
			ProcessNextAction();
			NetworkStream.StreamReady();
		}
	}
}
