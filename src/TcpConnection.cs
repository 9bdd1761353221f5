using System.IO;

namespace Expand.Net
{
	/// <summary>
	/// Blocking TCP connection: the base of the client and the listening kinds, such as an FTP
	/// data connection.
	/// </summary>
	public abstract class TcpConnection : SyncConnection
	{
		private bool isReadUntilClose;

		/// <summary>
		/// Waits until data arrives and returns it. A read that gives no data yet, such as part
		/// of a TLS record, is repeated. With IsReadUntilClose, reading goes on until the peer
		/// closes, BytesToProceed is reached or Abort is called from another thread. Otherwise a
		/// read that ends without data raises error 10054 (WSAECONNRESET).
		/// </summary>
		public override NetworkStreamAction ReadData(Stream data)
		{
			long position = data.Position;
			bool open = true;
			try
			{
				while (open && !NeedStop() && (IsReadUntilClose || data.Position == position || NetworkStream.HasReadData))
				{
					open = NetworkStream.Read(data) && ProcessNextAction();
				}
			}
			catch (SocketError)
			{
				if (!IsAborted)
				{
					throw;
				}
			}
			if (!open)
			{
				SetActive(false);
			}
			if (!IsReadUntilClose && data.Position == position)
			{
				throw new SocketError("The connection was closed", 10054);
			}
			return NetworkStream.NextAction;
		}

		/// <summary>
		/// Sends the data from its position to its end; an Abort from another thread ends the
		/// write quietly.
		/// </summary>
		public override NetworkStreamAction WriteData(Stream data)
		{
			try
			{
				NetworkStream.Write(data);
				ProcessNextAction();
			}
			catch (SocketError)
			{
				if (!IsAborted)
				{
					throw;
				}
			}
			return NetworkStream.NextAction;
		}

		/// <summary>
		/// When true, ReadData reads until the peer closes the connection.
		/// </summary>
		public bool IsReadUntilClose
		{
			get { return isReadUntilClose; }
			set { isReadUntilClose = value; }
		}
	}
}
