using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Expand.Net
{
	/// <summary>
	/// Connection whose operations block the caller until they finish or TimeOut passes. Each
	/// socket call is started asynchronously; its callback stores the result in a status object
	/// and wakes the waiting caller.
	/// </summary>
	public abstract class SyncConnection : Connection
	{
		private IAsyncStatusObject pending;
		private int readBytes;
		private string localBinding;

		protected SyncConnection()
		{
			localBinding = string.Empty;
		}

		private static SocketError GetError(Exception e)
		{
			if (e is SocketError)
			{
				return (SocketError) e;
			}
			SocketException socketException = e as SocketException;
			if (socketException != null)
			{
				return new SocketError(e.Message, socketException.ErrorCode, e);
			}
			// A socket closed by Abort or a timeout, WSAENOTCONN.
			return new SocketError(e.Message, 10057, e);
		}

		/// <summary>
		/// Starts one socket call and waits for its callback. On a timeout the socket is closed,
		/// which also ends the pending call, and error 10060 (WSAETIMEDOUT) is thrown.
		/// </summary>
		private void Execute(IAsyncStatusObject status, Action start)
		{
			lock (this)
			{
				pending = status;
			}
			try
			{
				start();
			}
			catch (Exception e)
			{
				lock (this)
				{
					pending = null;
				}
				throw GetError(e);
			}
			lock (this)
			{
				while (pending == status)
				{
					if (!Monitor.Wait(this, (TimeOut > 0) ? TimeOut : Timeout.Infinite))
					{
						pending = null;
						CloseEnd();
						throw new SocketError("Connection timed out", 10060);
					}
				}
			}
			if (status.exception != null)
			{
				throw GetError(status.exception);
			}
		}

		/// <summary>
		/// Hands the result to the caller only if it still waits for this status, not after a
		/// timeout.
		/// </summary>
		private void Complete(IAsyncStatusObject status, Exception e, int bytesRead)
		{
			lock (this)
			{
				if (pending == status)
				{
					status.exception = e;
					readBytes = bytesRead;
					pending = null;
					Monitor.PulseAll(this);
				}
			}
		}

		/// <summary>
		/// The callback of one socket call: it runs the call's End method and hands the result,
		/// a byte count, or its exception to the waiting caller.
		/// </summary>
		private AsyncCallback Callback(IAsyncStatusObject status, Func<IAsyncResult, int> end)
		{
			return delegate(IAsyncResult ar)
			{
				Exception error = null;
				int count = 0;
				try
				{
					count = end(ar);
				}
				catch (Exception e)
				{
					error = e;
				}
				Complete(status, error, count);
			};
		}

		/// <summary>
		/// Sends the whole buffer, one blocking send after another.
		/// </summary>
		private void Send(byte[] buffer, int count)
		{
			int sent = 0;
			while (sent < count)
			{
				AsyncStatusObject status = new AsyncStatusObject(Socket, this);
				Execute(status, delegate
				{
					status.socket.BeginSend(buffer, sent, count - sent, SocketFlags.None,
						Callback(status, ar => status.processedBytes = status.socket.EndSend(ar)), status);
				});
				sent += status.processedBytes;
			}
		}

		/// <summary>
		/// Carries out what the stream asks for next (the steps of a TLS handshake) until it asks
		/// for nothing more. Returns false when the peer closed the connection meanwhile.
		/// </summary>
		protected internal bool ProcessNextAction()
		{
			while (NetworkStream.NextAction != NetworkStreamAction.None)
			{
				if (NetworkStream.NextAction == NetworkStreamAction.Write)
				{
					NetworkStream.Write(null);
				}
				else if (!NetworkStream.Read(null))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs the stream's closing steps and releases the socket.
		/// </summary>
		public override NetworkStreamAction Close(bool notifyPeer)
		{
			try
			{
				base.Close(notifyPeer);
				ProcessNextAction();
			}
			finally
			{
				CloseEnd();
			}
			return NetworkStreamAction.None;
		}

		protected internal override bool NetworkStreamConnect(EndPoint endPoint)
		{
			AsyncStatusObject status = new AsyncStatusObject(Socket, this);
			Execute(status, delegate
			{
				status.socket.BeginConnect(endPoint, Callback(status, ar => { status.socket.EndConnect(ar); return 0; }), status);
			});
			return true;
		}

		/// <summary>
		/// Waits for a peer on the listening socket, which is then closed: the connection
		/// continues on the accepted socket.
		/// </summary>
		protected internal override void NetworkStreamAccept()
		{
			Socket listener = Socket;
			AsyncStatusObject status = new AsyncStatusObject(listener, this);
			Execute(status, delegate
			{
				listener.BeginAccept(Callback(status, ar => { status.socket = listener.EndAccept(ar); return 0; }), status);
			});
			Socket = status.socket;
			listener.Close();
		}

		/// <summary>
		/// Receives once, at most one batch. Returns false when the peer has closed.
		/// </summary>
		protected internal override bool NetworkStreamRead(Stream data)
		{
			int size = NetworkStream.GetBatchSize();
			if (size <= 0)
			{
				return true;
			}
			byte[] buffer = new byte[size];
			Socket socket = Socket;
			AsyncReadStatusObject status = new AsyncReadStatusObject(this);
			Execute(status, delegate
			{
				socket.BeginReceive(buffer, 0, size, SocketFlags.None, Callback(status, socket.EndReceive), status);
			});
			if (readBytes > 0)
			{
				data.Write(buffer, 0, readBytes);
				NetworkStream.UpdateProgress(readBytes);
				DoSleep(readBytes);
			}
			return readBytes > 0;
		}

		/// <summary>
		/// Sends the data from its position to its end in batches, unless NeedStop ends the
		/// transfer first.
		/// </summary>
		protected internal override bool NetworkStreamWrite(Stream data)
		{
			while (data.Position < data.Length && !NeedStop())
			{
				int size = NetworkStream.GetBatchSize();
				if (size <= 0)
				{
					break;
				}
				byte[] buffer = new byte[size];
				size = data.Read(buffer, 0, size);
				Send(buffer, size);
				NetworkStream.UpdateProgress(size);
				DoSleep(size);
			}
			return true;
		}

		/// <summary>
		/// Receives one datagram and the end point it came from.
		/// </summary>
		protected internal override bool NetworkStreamReadFrom(Stream data, ref EndPoint peerEP)
		{
			byte[] buffer = new byte[NetworkStream.GetBatchSize()];
			Socket socket = Socket;
			AsyncReadFromStatusObject status = new AsyncReadFromStatusObject(this, peerEP);
			Execute(status, delegate
			{
				socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref status.peerEP,
					Callback(status, ar => socket.EndReceiveFrom(ar, ref status.peerEP)), status);
			});
			peerEP = status.peerEP;
			data.Write(buffer, 0, readBytes);
			NetworkStream.UpdateProgress(readBytes);
			DoSleep(readBytes);
			return readBytes > 0;
		}

		/// <summary>
		/// Sends the data as datagrams of at most one batch each.
		/// </summary>
		protected internal override bool NetworkStreamWriteTo(Stream data, EndPoint peerEP)
		{
			while (data.Position < data.Length && !NeedStop())
			{
				byte[] buffer = new byte[NetworkStream.GetBatchSize()];
				int size = data.Read(buffer, 0, buffer.Length);
				AsyncStatusObject status = new AsyncStatusObject(Socket, this);
				Execute(status, delegate
				{
					status.socket.BeginSendTo(buffer, 0, size, SocketFlags.None, peerEP,
						Callback(status, ar => status.processedBytes = status.socket.EndSendTo(ar)), status);
				});
				NetworkStream.UpdateProgress(status.processedBytes);
				DoSleep(status.processedBytes);
			}
			return true;
		}

		/// <summary>
		/// Local IP address to bind to; empty binds to every interface.
		/// </summary>
		public string LocalBinding
		{
			get { return localBinding; }
			set { localBinding = value; }
		}
	}
}
