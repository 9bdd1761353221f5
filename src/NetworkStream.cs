/*
 * Runs client, server and datagram socket operations through a Connection, keeping the local and
 * peer addresses and copying them onto the Connection as well. Connect and Accept hand the socket
 * work to the Connection, then read the socket's local and remote end points, then call a session
 * hook that subclasses can override. ReadFrom and WriteTo take the peer from the datagram end
 * point instead of the socket. SetConnection must run before any member that uses Connection. Byte
 * progress is added up here and also passed on to the Connection. The status classes at the end
 * each hold a SyncConnection and an exception slot, plus either a socket with a processed-byte
 * count or a peer end point.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace Expand.Net
{
	public class NetworkStream : IDisposable
	{
		public NetworkStream()
		{
		}

		public virtual void SetConnection(Connection connection)
		{
			this.connection = connection;
		}

		/// <summary>
		/// Only a negative port raises SocketError with code -3; port 0 passes through to
		/// IPEndPoint.
		/// </summary>
		public static EndPoint CreateEndPoint(IPAddress ip, int port)
		{
			if (port < 0)
			{
				throw new SocketError("Invalid port number", -3);
			}
			return new IPEndPoint(ip, port);
		}

		/// <summary>
		/// Copies the addresses and the read flag only; the connection, the byte count and the next
		/// action stay with the source.
		/// </summary>
		public virtual void CopyTo(NetworkStream destination)
		{
			destination.peerIP = PeerIP;
			destination.peerPort = PeerPort;
			destination.ip = IP;
			destination.port = Port;
			destination.hasReadData = HasReadData;
		}

		/// <summary>
		/// Keeps this stream and its Connection in step, so Connection must already be set or this
		/// throws.
		/// </summary>
		public void SetPeerInfo(IPAddress ip, int port)
		{
			this.peerIP = ip;
			this.peerPort = port;
			Connection.peerIP = peerIP;
			Connection.peerPort = peerPort;
		}

		public Connection Connection
		{
			get { return connection; }
		}


		/// <summary>
		/// Port 0 is also rejected here, unlike in CreateEndPoint. The addresses are read after the
		/// connect so the session hook sees them, and the connect result is returned as it is.
		/// </summary>
		public virtual bool Connect(IPAddress ip, int port)
		{
			ClearNextAction();

			if (port <= 0)
			{
				throw new SocketError("Invalid port number", -3);
			}

			bool result = Connection.NetworkStreamConnect(CreateEndPoint(ip, port));
			FillLocalInfo();
			FillPeerInfo();
			OpenClientSession();
			return result;
		}

		public virtual void Bind(IPAddress ip, int port)
		{
			try
			{
				Connection.Socket.Bind(CreateEndPoint(ip, port));
			}
			catch (SocketException e)
			{
				throw new SocketError(e.Message, e.ErrorCode, e);
			}
		}

		/// <summary>
		/// Tries each port from portBegin to portEnd inclusive and stops at the first one that
		/// binds. For example, with 5000 to 5002, if 5000 fails with code 10048 and 5001 binds, the
		/// loop breaks at 5001. Any other code, or any failure on 5002, is rethrown as SocketError.
		/// </summary>
		public virtual void Bind(IPAddress ip, int portBegin, int portEnd)
		{
			if (portBegin <= 0 || portBegin > portEnd)
			{
				throw new SocketError("Invalid port number", -3);
			}

			for(int port = portBegin; port <= portEnd; port++)
			{
				try
				{
					Connection.Socket.Bind(CreateEndPoint(ip, port));
				}
				catch (SocketException e)
				{
					if (e.ErrorCode != 10048 || port == portEnd)
					{
						throw new SocketError(e.Message, e.ErrorCode, e);
					}
					continue;
				}
				break;
			}
		}

		void Broadcast() 
		{
			Connection.Socket.SetSocketOption(SocketOptionLevel.Socket,
				SocketOptionName.Broadcast, true);
		}

		/// <summary>
		/// The backlog is one pending connection. The port is read back after listening, so a bind
		/// to port 0 records the port the system chose.
		/// </summary>
		public virtual void Listen()
		{
			ClearNextAction();
			try
			{
				Connection.Socket.Listen(1);
				this.port = ((IPEndPoint)(Connection.Socket.LocalEndPoint)).Port;
			}
			catch (SocketException e)
			{
				throw new SocketError(e.Message, e.ErrorCode, e);
			}
		}

		public virtual void Accept()
		{
			ClearNextAction();
			Connection.NetworkStreamAccept();
			FillLocalInfo();
			FillPeerInfo();
			OpenServerSession();
		}

		public virtual void Close(bool notifyPeer)
		{
			ClearNextAction();
		}

		public virtual void StreamReady()
		{
			Connection.OnReady(new EventArgs());
		}

		public virtual bool Read(Stream data)
		{
			ClearNextAction();
			return Connection.NetworkStreamRead(data);
		}
		
		public virtual bool Write(Stream data)
		{
			ClearNextAction();
			if (data.Length == 0)
			{
				return true;
			}

			return Connection.NetworkStreamWrite(data);
		}

		/// <summary>
		/// The Connection fills in peerEP, which must come back as an IPEndPoint or the cast
		/// throws.
		/// </summary>
		public virtual bool ReadFrom(Stream data, ref EndPoint peerEP)
		{
			ClearNextAction();
			bool result = Connection.NetworkStreamReadFrom(data, ref peerEP);
			
			FillLocalInfo();
			
			IPEndPoint ipPeerEP = (IPEndPoint) peerEP;
			SetPeerInfo(ipPeerEP.Address, ipPeerEP.Port);
			
			return result;
		}

		public virtual bool WriteTo(Stream data, EndPoint peerEP)
		{
			ClearNextAction();
			if (data.Length == 0)
			{
				return true;
			}

			bool result = Connection.NetworkStreamWriteTo(data, peerEP);

			FillLocalInfo();
			IPEndPoint ipPeerEP = (IPEndPoint) peerEP;
			SetPeerInfo(ipPeerEP.Address, ipPeerEP.Port);

			return result;
		}

		~NetworkStream()
		{
			Dispose(false);
		}

		/// <summary>
		/// A SocketException or a null remote end point is not treated as an error; the peer info
		/// is then reset to null and 0.
		/// </summary>
		void FillPeerInfo()
		{
			IPAddress peerIP = null;
			int peerPort = 0;
			try
			{
				// Mono gives no end point while an asynchronous connect is still pending.
				IPEndPoint peerEP = (IPEndPoint) Connection.Socket.RemoteEndPoint;
				if (peerEP != null)
				{
					peerPort = peerEP.Port;
					peerIP = peerEP.Address;
				}
			} catch(SocketException)
			{ }
			SetPeerInfo(peerIP, peerPort);
		}

		/// <summary>
		/// If the socket has no local end point yet, the previous ip and port are kept.
		/// </summary>
		void FillLocalInfo()
		{
			IPEndPoint localEP = (IPEndPoint) Connection.Socket.LocalEndPoint;
			if (localEP == null)
			{
				return;
			}
			port = localEP.Port;
			ip = localEP.Address;
			Connection.ip = ip;
			Connection.port = port;
		}

		public bool HasReadData
		{
			get { return hasReadData; }
			set { hasReadData = value; }
		}

		public IPAddress IP
		{
			get { return ip; }
		}

		public int Port
		{
			get { return port; }
		}

		public IPAddress PeerIP
		{
			get { return peerIP; }
		}

		public int PeerPort
		{
			get { return peerPort; }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		/// <summary>
		/// Counted both here and on the Connection; GetBatchSize uses this stream's count to work
		/// out what remains.
		/// </summary>
		protected internal virtual void UpdateProgress(int bytesProceed)
		{
			BytesProceed += bytesProceed;
			Connection.UpdateProgress(bytesProceed);
		}

		public long BytesProceed
		{ 
			get { return bytesProceed; }
			set { bytesProceed = value; }
		}

		/// <summary>
		/// Returns the smaller of BatchSize and the bytes still left, but only when a total is set
		/// (BytesToProceed above -1). For example, BatchSize 4096, BytesToProceed 10000 and
		/// BytesProceed 8000 give 2000; with BytesToProceed -1 it gives 4096.
		/// </summary>
		public virtual int GetBatchSize()
		{
			if (Connection.BatchSize < 1)
			{
				throw new SocketError("Invalid Batch Size", -4);
			}
			
			if (Connection.BytesToProceed > -1 && Connection.BytesToProceed - BytesProceed < Connection.BatchSize)
			{
				return (int) (Connection.BytesToProceed - BytesProceed);
			}
			
			return Connection.BatchSize;
		}

		public virtual void OpenClientSession()
		{ }

		public virtual void OpenServerSession()
		{ }

		public void ClearNextAction()
		{
			this.nextAction = NetworkStreamAction.None;
		}

        /// <summary>
        /// Only the first action after a clear is kept. Later calls are ignored until
        /// ClearNextAction runs, which Connect, Listen, Accept, Close and the read and write
        /// methods call first.
        /// </summary>
        public void SetNextAction(NetworkStreamAction action)
		{
			if (nextAction == NetworkStreamAction.None)
			{
				nextAction = action;
			}
		}

		public NetworkStreamAction NextAction
		{
			get { return nextAction; }
		}

		private NetworkStreamAction nextAction;
		private Connection connection;
		private IPAddress peerIP;
		private int peerPort;
		private IPAddress ip;
		private int port;
		private bool hasReadData;
		private long bytesProceed;
	}
}

namespace Expand.Net
{
	internal class AsyncStatusObject : IAsyncStatusObject
	{
		public Exception exception
		{
			get { return this.ex; }
			set { this.ex = value; }
		}
		
		public AsyncStatusObject(Socket socket, SyncConnection connection)
		{
			this.socket = socket;
			this.connection = connection;
		}

		private Exception ex = null;
		public int processedBytes = 0;
		public Socket socket = null;
		public SyncConnection connection = null;
	}

	internal class AsyncReadStatusObject : IAsyncStatusObject
	{
		public Exception exception 
		{
			get { return this.ex; }
			set { this.ex = value; }
		}

		public AsyncReadStatusObject(SyncConnection connection)
		{
			this.connection = connection;
		}

		private Exception ex = null;
		public SyncConnection connection = null;
	}

	internal class AsyncReadFromStatusObject : AsyncReadStatusObject
	{
		public AsyncReadFromStatusObject(SyncConnection connection, EndPoint peerEP) : base(connection) 
		{
			this.peerEP = peerEP;
		}

		public EndPoint peerEP = null;
	}

}
