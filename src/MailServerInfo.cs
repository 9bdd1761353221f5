namespace Expand.Net
{
	/// <summary>
	/// A mail exchanger of a domain: its address (empty when the DNS reply did not carry it), name
	/// and preference.
	/// </summary>
	public class MailServerInfo
	{
		private string ipAddress;
		private string name;
		private int preference;

		public MailServerInfo(string ipAddress, string name, int preference)
		{
			this.ipAddress = ipAddress;
			this.name = name;
			this.preference = preference;
		}

		public string IPAddress
		{
			get { return ipAddress; }
		}

		public string Name
		{
			get { return name; }
		}

		public int Preference
		{
			get { return preference; }
		}
	}
}
