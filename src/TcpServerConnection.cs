using System.Net.Sockets;

namespace Expand.Net
{
	/// <summary>
	/// Blocking TCP connection that listens on a local port and accepts one peer, such as an FTP
	/// data connection.
	/// </summary>
	public class TcpServerConnection : TcpConnection
	{
		/// <summary>
		/// Listens on the port at LocalBinding; port 0 lets the system choose. Returns the port.
		/// </summary>
		public int Open(int port)
		{
			CreateSocket(SocketType.Stream, ProtocolType.Tcp);
			NetworkStream.Bind(GetBindingIPAddress(LocalBinding), port);
			NetworkStream.Listen();
			return NetworkStream.Port;
		}

		/// <summary>
		/// Listens on the first free port from portBegin to portEnd and returns it.
		/// </summary>
		public int Open(int portBegin, int portEnd)
		{
			CreateSocket(SocketType.Stream, ProtocolType.Tcp);
			NetworkStream.Bind(GetBindingIPAddress(LocalBinding), portBegin, portEnd);
			NetworkStream.Listen();
			return NetworkStream.Port;
		}

		/// <summary>
		/// Waits up to TimeOut for the peer, then completes the stream's session, such as the TLS
		/// handshake.
		/// </summary>
		public void Accept()
		{
			NetworkStream.Accept();
			SetActive(true);
			ProcessNextAction();
			NetworkStream.StreamReady();
		}
	}
}
