namespace Expand.Net
{
	/// <summary>
	/// Failed logins of one user name from one address, with the delay last given.
	/// </summary>
	public class GuardUserInfo
	{
		private string userName;
		private string ip;
		private int delay;

		/// <summary>
		/// Initializes a new instance of the <see cref="GuardUserInfo"/> class.
		/// </summary>
		/// <param name="userName">User name.</param>
		/// <param name="ip">Connection IP address.</param>
		/// <param name="port">Connection port (not kept).</param>
		/// <param name="time">System time of the first failure (not kept).</param>
		public GuardUserInfo(string userName, string ip, int port, int time)
		{
			this.userName = userName;
			this.ip = ip;
		}

		/// <summary>
		/// Gets user name.
		/// </summary>
		public string UserName
		{
			get { return userName; }
		}

		/// <summary>
		/// Gets connection IP address.
		/// </summary>
		public string IP
		{
			get { return ip; }
		}

		/// <summary>
		/// Gets or sets the last login delay in milliseconds.
		/// </summary>
		public int Delay
		{
			get { return delay; }
			set { delay = value; }
		}
	}
}
