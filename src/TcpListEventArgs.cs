namespace Expand.Net
{
	using System;

	/// <summary>
	/// Arguments for the ResponseReceived event. The list is the client's own Response, not a copy.
	/// </summary>
	public class TcpListEventArgs : EventArgs
	{
		private DataStringCollection list;

		/// <summary>
		/// Initializes a new instance of the <see cref="TcpListEventArgs"/> class.
		/// </summary>
		/// <param name="list">Lines received.</param>
		public TcpListEventArgs(DataStringCollection list)
		{
			this.list = list;
		}

		/// <summary>
		/// Gets the lines received.
		/// </summary>
		public DataStringCollection List
		{
			get { return list; }
		}
	}
}
