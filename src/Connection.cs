using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Expand.Net
{
	/// <summary>
	/// Base of every connection: it owns the socket and the NetworkStream that turns reads and
	/// writes into calls of the NetworkStream* hooks, which each kind of connection implements.
	/// </summary>
	public abstract class Connection : IDisposable
	{
		/// <summary>
		/// Written by the NetworkStream once the socket is bound, connected or has received.
		/// </summary>
		internal IPAddress ip;
		internal int port;
		internal IPAddress peerIP;
		internal int peerPort;

		private Socket socket;
		private NetworkStream networkStream;
		private int batchSize;
		private int bitsPerSec;
		private long bytesToProceed;
		private int timeOut;
		private bool active;
		private bool isAborted;
		private long bytesProceed;
		private long totalBytes;

		/// <summary>
		/// A host that is not an IP address is resolved, and its first IPv4 address is taken,
		/// because sockets are created for IPv4.
		/// </summary>
		public static IPAddress GetIPAddress(string host)
		{
			if (StringUtils.IsEmpty(host))
			{
				throw new SocketError("Invalid host address", -2);
			}

			IPAddress result;
			if (IPAddress.TryParse(host, out result))
			{
				return result;
			}

			try
			{
				foreach (IPAddress address in Dns.GetHostEntry(host).AddressList)
				{
					if (address.AddressFamily == AddressFamily.InterNetwork)
					{
						return address;
					}
				}
			}
			catch (SocketException e)
			{
				throw new SocketError(e.Message, e.ErrorCode, e);
			}
			throw new SocketError("Invalid host address", -2);
		}

		/// <summary>
		/// An empty binding means every local interface; otherwise it must be an IP address.
		/// </summary>
		public static IPAddress GetBindingIPAddress(string host)
		{
			if (StringUtils.IsEmpty(host))
			{
				return IPAddress.Any;
			}
			if (!IsHostIP(host))
			{
				throw new SocketError("Invalid host address", -2);
			}
			return GetIPAddress(host);
		}

		/// <summary>
		/// Gives an empty string for null, since the peer address is unknown until a connection
		/// has one.
		/// </summary>
		public static string GetIPAddressStr(IPAddress ip)
		{
			return (ip == null) ? string.Empty : ip.ToString();
		}

		public static bool IsHostIP(string host)
		{
			IPAddress ip;
			return !StringUtils.IsEmpty(host) && IPAddress.TryParse(host, out ip);
		}

		protected Connection()
		{
			bytesToProceed = -1;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the socket and the stream.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				CloseEnd();
				if (networkStream != null)
				{
					networkStream.Dispose();
					networkStream = null;
				}
			}
		}

		/// <summary>
		/// Creates a fresh IPv4 socket; a connection can be opened again after it was closed or
		/// aborted.
		/// </summary>
		public void CreateSocket(SocketType socketType, ProtocolType protocolType)
		{
			lock (this)
			{
				isAborted = false;
				Socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
			}
		}

		/// <summary>
		/// Runs the stream's closing steps. A result other than None means the stream still has
		/// to send or receive before CloseEnd may release the socket.
		/// </summary>
		public virtual NetworkStreamAction Close(bool notifyPeer)
		{
			if (networkStream == null || Socket == null)
			{
				return NetworkStreamAction.None;
			}
			networkStream.Close(notifyPeer && Active);
			return networkStream.NextAction;
		}

		/// <summary>
		/// Releases the socket once the closing steps are done.
		/// </summary>
		public void CloseEnd()
		{
			lock (this)
			{
				SetActive(false);
				if (socket != null)
				{
					try
					{
						socket.Shutdown(SocketShutdown.Both);
					}
					catch (SocketException)
					{
					}
					socket.Close();
					socket = null;
				}
			}
		}

		/// <summary>
		/// Closes the socket at once, which also ends any pending operation on it.
		/// </summary>
		public void Abort()
		{
			lock (this)
			{
				isAborted = true;
				SetActive(false);
				if (socket != null)
				{
					socket.Close();
					socket = null;
				}
			}
		}

		protected void SetActive(bool active)
		{
			this.active = active;
		}

		/// <summary>
		/// Holds the transfer back to BitsPerSec: the given bytes take bytes * 8 / BitsPerSec
		/// seconds.
		/// </summary>
		protected void DoSleep(int bytes)
		{
			if (BitsPerSec > 0 && bytes > 0)
			{
				Thread.Sleep((int) ((long) bytes * 8000 / BitsPerSec));
			}
		}

		/// <summary>
		/// True once the connection was aborted or BytesToProceed bytes went through the stream.
		/// </summary>
		protected bool NeedStop()
		{
			return IsAborted || (BytesToProceed > -1 && NetworkStream != null
				&& NetworkStream.BytesProceed >= BytesToProceed);
		}

		/// <summary>
		/// Starts a transfer: Progress then counts on from bytesProceed towards totalBytes, and
		/// the stream's count, which BytesToProceed limits, starts from zero.
		/// </summary>
		public void InitProgress(long bytesProceed, long totalBytes)
		{
			this.bytesProceed = bytesProceed;
			this.totalBytes = totalBytes;
			if (networkStream != null)
			{
				networkStream.BytesProceed = 0;
			}
		}

		protected internal void UpdateProgress(int bytesProceed)
		{
			this.bytesProceed += bytesProceed;
			SocketProgressEventHandler handler = Progress;
			if (handler != null)
			{
				handler(this, new SocketProgressEventArgs(this.bytesProceed, totalBytes));
			}
		}

		protected internal void OnReady(EventArgs e)
		{
			EventHandler handler = Ready;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected internal abstract bool NetworkStreamConnect(EndPoint endPoint);
		protected internal abstract void NetworkStreamAccept();
		protected internal abstract bool NetworkStreamRead(System.IO.Stream data);
		protected internal abstract bool NetworkStreamWrite(System.IO.Stream data);
		protected internal abstract bool NetworkStreamReadFrom(System.IO.Stream data, ref EndPoint peerEP);
		protected internal abstract bool NetworkStreamWriteTo(System.IO.Stream data, EndPoint peerEP);

		/// <summary>
		/// Reads through the NetworkStream and returns the action the stream needs next.
		/// </summary>
		public abstract NetworkStreamAction ReadData(System.IO.Stream data);

		/// <summary>
		/// Writes through the NetworkStream and returns the action the stream needs next.
		/// </summary>
		public abstract NetworkStreamAction WriteData(System.IO.Stream data);

		public Socket Socket
		{
			get { return socket; }
			set { socket = value; }
		}

		/// <summary>
		/// A new stream takes over the old one's addresses and is bound to this connection; the
		/// old stream is released.
		/// </summary>
		public NetworkStream NetworkStream
		{
			get { return networkStream; }
			set
			{
				NetworkStream oldStream = networkStream;
				networkStream = value;
				if (value != null)
				{
					if (oldStream != null && oldStream != value)
					{
						oldStream.CopyTo(value);
					}
					value.SetConnection(this);
				}
				if (oldStream != null && oldStream != value)
				{
					oldStream.Dispose();
				}
			}
		}

		public int BatchSize
		{
			get { return batchSize; }
			set { batchSize = value; }
		}

		public int BitsPerSec
		{
			get { return bitsPerSec; }
			set { bitsPerSec = value; }
		}

		/// <summary>
		/// -1, the default, means no limit.
		/// </summary>
		public long BytesToProceed
		{
			get { return bytesToProceed; }
			set { bytesToProceed = value; }
		}

		/// <summary>
		/// Milliseconds a blocking operation may wait; 0 or less waits without limit.
		/// </summary>
		public int TimeOut
		{
			get { return timeOut; }
			set { timeOut = value; }
		}

		public IPAddress IP
		{
			get { return ip; }
		}

		public IPAddress PeerIP
		{
			get { return peerIP; }
		}

		public int PeerPort
		{
			get { return peerPort; }
		}

		public bool Active
		{
			get { return active; }
		}

		public bool IsAborted
		{
			get { return isAborted; }
		}

		public event SocketProgressEventHandler Progress;

		/// <summary>
		/// Raised when the stream is ready for data, after the TLS handshake where there is one.
		/// </summary>
		public event EventHandler Ready;
	}
}
