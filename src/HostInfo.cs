namespace Expand.Net
{
	/// <summary>
	/// A host's address and name, as DnsQuery resolves them.
	/// </summary>
	public class HostInfo
	{
		internal string ipAddress;
		private string name;

		public HostInfo(string ipAddress, string name)
		{
			this.ipAddress = ipAddress;
			this.name = name;
		}

		public string IPAddress
		{
			get { return ipAddress; }
		}

		public string Name
		{
			get { return name; }
		}
	}
}
