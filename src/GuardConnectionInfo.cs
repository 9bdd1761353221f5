namespace Expand.Net
{
	/// <summary>
	/// Connection attempts from one address, counted by ServerGuard from Time on.
	/// </summary>
	public class GuardConnectionInfo
	{
		private string ip;
		private int time;
		private int attempts;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardConnectionInfo"/> class.
		/// </summary>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port (not kept).</param>
		/// <param name="time">System time of the first attempt.</param>
		public GuardConnectionInfo(string ip, int port, int time)
		{
			this.ip = ip;
			this.time = time;
		}

		/// <summary>
		/// Counts one more attempt.
		/// </summary>
		/// <returns>The number of attempts so far.</returns>
		public int NewAttempt()
		{
			return ++attempts;
		}

		/// <summary>
		/// Gets connection IP address.
		/// </summary>
		public string IP
		{
			get { return ip; }
		}

		/// <summary>
		/// Gets the system time of the first attempt.
		/// </summary>
		public int Time
		{
			get { return time; }
		}
	}
}
