using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// Stream of a connection made to a SOCKS4 or SOCKS5 firewall server. Once connected, it asks
	/// the firewall to connect on to the target host and port, then hands the connection over to
	/// the inner stream (plain or TLS), which carries the session from there on.
	/// </summary>
	public class SocksNetworkStream : NetworkStream
	{
		private NetworkStream innerStream;
		private FirewallSettings settings;
		private string targetHost;
		private int targetPort;
		private SocksConnectionState state;

		public SocksNetworkStream(NetworkStream innerStream, FirewallSettings settings, string targetHost, int targetPort)
		{
			this.innerStream = innerStream;
			this.settings = settings;
			this.targetHost = targetHost;
			this.targetPort = targetPort;
		}

		private void Send(MemoryStream request)
		{
			byte[] data = request.ToArray();
			Connection.Socket.Send(data, 0, data.Length, SocketFlags.None);
		}

		/// <summary>
		/// Receives exactly count bytes of the firewall's reply.
		/// </summary>
		private byte[] Receive(int count)
		{
			byte[] result = new byte[count];
			for (int received = 0; received < count;)
			{
				int size = Connection.Socket.Receive(result, received, count - received, SocketFlags.None);
				if (size == 0)
				{
					throw new SocketError("The connection was closed by the firewall server", 10054);
				}
				received += size;
			}
			return result;
		}

		private static void WriteString(MemoryStream request, string value)
		{
			byte[] data = Encoding.ASCII.GetBytes(value);
			request.Write(data, 0, data.Length);
		}

		/// <summary>
		/// SOCKS4 CONNECT; without NeedResolveIP the firewall resolves the host (SOCKS4a).
		/// </summary>
		private void Socks4Command()
		{
			MemoryStream request = new MemoryStream();
			request.WriteByte(4);
			request.WriteByte(1);
			request.WriteByte((byte) (targetPort >> 8));
			request.WriteByte((byte) targetPort);
			byte[] address = settings.NeedResolveIP ? Connection.GetIPAddress(targetHost).GetAddressBytes() : new byte[] {0, 0, 0, 1};
			request.Write(address, 0, address.Length);
			WriteString(request, settings.UserName);
			request.WriteByte(0);
			if (!settings.NeedResolveIP)
			{
				WriteString(request, targetHost);
				request.WriteByte(0);
			}
			Send(request);

			// Reply code 90 grants the request.
			byte[] reply = Receive(8);
			if (reply[1] != 90)
			{
				throw new SocketError("The firewall server refused the connection", reply[1]);
			}
		}

		/// <summary>
		/// SOCKS5 method selection: no authentication, or user name and password when a user
		/// name is set.
		/// </summary>
		private void Socks5Hello()
		{
			MemoryStream request = new MemoryStream();
			request.WriteByte(5);
			if (StringUtils.IsEmpty(settings.UserName))
			{
				request.WriteByte(1);
				request.WriteByte(0);
			}
			else
			{
				request.WriteByte(2);
				request.WriteByte(0);
				request.WriteByte(2);
			}
			Send(request);

			byte[] reply = Receive(2);
			if (reply[1] != 0 && reply[1] != 2)
			{
				throw new SocketError("The firewall server accepts none of the authentication methods", reply[1]);
			}
			state = (reply[1] == 2) ? SocksConnectionState.Authenticate : SocksConnectionState.Command;
		}

		/// <summary>
		/// SOCKS5 user name and password authentication (RFC 1929).
		/// </summary>
		private void Socks5Authenticate()
		{
			MemoryStream request = new MemoryStream();
			request.WriteByte(1);
			request.WriteByte((byte) settings.UserName.Length);
			WriteString(request, settings.UserName);
			request.WriteByte((byte) settings.Password.Length);
			WriteString(request, settings.Password);
			Send(request);

			byte[] reply = Receive(2);
			if (reply[1] != 0)
			{
				throw new SocketError("The firewall server refused the user name or password", reply[1]);
			}
			state = SocksConnectionState.Command;
		}

		/// <summary>
		/// SOCKS5 CONNECT to an IPv4 address, or to the host name when the firewall resolves it.
		/// </summary>
		private void Socks5Command()
		{
			MemoryStream request = new MemoryStream();
			request.WriteByte(5);
			request.WriteByte(1);
			request.WriteByte(0);
			if (settings.NeedResolveIP)
			{
				request.WriteByte(1);
				byte[] address = Connection.GetIPAddress(targetHost).GetAddressBytes();
				request.Write(address, 0, address.Length);
			}
			else
			{
				request.WriteByte(3);
				request.WriteByte((byte) targetHost.Length);
				WriteString(request, targetHost);
			}
			request.WriteByte((byte) (targetPort >> 8));
			request.WriteByte((byte) targetPort);
			Send(request);

			byte[] reply = Receive(4);
			if (reply[1] != 0)
			{
				throw new SocketError("The firewall server refused the connection", reply[1]);
			}
			// The bound address that follows is skipped: IPv4, a name with its length, or IPv6,
			// then the port.
			int addressSize = (reply[3] == 1) ? 4 : (reply[3] == 4) ? 16 : Receive(1)[0];
			Receive(addressSize + 2);
		}

		/// <summary>
		/// Runs the firewall negotiation, then replaces itself on the connection by the inner
		/// stream and opens that stream's session.
		/// </summary>
		public override void OpenClientSession()
		{
			Connection.Socket.ReceiveTimeout = Connection.TimeOut;
			try
			{
				state = (settings.FirewallType == FirewallType.Socks4) ? SocksConnectionState.Command : SocksConnectionState.Hello;
				while (state != SocksConnectionState.Data)
				{
					switch (state)
					{
						case SocksConnectionState.Hello:
							Socks5Hello();
							break;

						case SocksConnectionState.Authenticate:
							Socks5Authenticate();
							break;

						case SocksConnectionState.Command:
							if (settings.FirewallType == FirewallType.Socks4)
							{
								Socks4Command();
							}
							else
							{
								Socks5Command();
							}
							state = SocksConnectionState.Data;
							break;
					}
				}
			}
			catch (SocketException e)
			{
				throw new SocketError(e.Message, e.ErrorCode, e);
			}

			Connection.NetworkStream = innerStream;
			innerStream.OpenClientSession();
		}
	}
}
