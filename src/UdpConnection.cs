using System.IO;
using System.Net;

namespace Expand.Net
{
	/// <summary>
	/// Blocking UDP connection: datagrams go to PeerIP and PeerPort, and a read takes the next
	/// datagram from any sender.
	/// </summary>
	public abstract class UdpConnection : SyncConnection
	{
		/// <summary>
		/// Waits up to TimeOut for one datagram; its sender becomes the peer.
		/// </summary>
		public override NetworkStreamAction ReadData(Stream data)
		{
			EndPoint peerEP = new IPEndPoint(IPAddress.Any, 0);
			NetworkStream.ReadFrom(data, ref peerEP);
			return NetworkStream.NextAction;
		}

		public override NetworkStreamAction WriteData(Stream data)
		{
			NetworkStream.WriteTo(data, NetworkStream.CreateEndPoint(PeerIP, PeerPort));
			return NetworkStream.NextAction;
		}
	}
}
