namespace Expand.Net
{
	using System;

	/// <summary>
	/// Arguments for the socket progress events.
	/// </summary>
	public class SocketProgressEventArgs : EventArgs
	{
		private long bytesProceed;
		private long totalBytes;

		/// <summary>
		/// Initializes a new instance of the <see cref="SocketProgressEventArgs"/> class.
		/// </summary>
		/// <param name="bytesProceed">Bytes sent or received so far.</param>
		/// <param name="totalBytes">Total bytes to send or receive.</param>
		public SocketProgressEventArgs(long bytesProceed, long totalBytes)
		{
			this.bytesProceed = bytesProceed;
			this.totalBytes = totalBytes;
		}

		/// <summary>
		/// Gets the bytes sent or received so far.
		/// </summary>
		public long BytesProceed
		{
			get { return bytesProceed; }
		}

		/// <summary>
		/// Gets the total bytes to send or receive.
		/// </summary>
		public long TotalBytes
		{
			get { return totalBytes; }
		}
	}
}
