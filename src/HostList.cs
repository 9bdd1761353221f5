using System.Collections;
using System.Globalization;

namespace Expand.Net
{
	public class HostList : CollectionBase
	{
		public void Add(HostInfo host)
		{
			InnerList.Add(host);
		}

		public HostInfo this[int index]
		{
			get { return (HostInfo)InnerList[index]; }
		}

		/// <summary>
		/// The first host with the name, compared ignoring case; null when there is none.
		/// </summary>
		public HostInfo this[string hostName]
		{
			get
			{
				foreach (HostInfo host in InnerList)
				{
					if (string.Compare(host.Name, hostName, true, CultureInfo.InvariantCulture) == 0)
					{
						return host;
					}
				}
				return null;
			}
		}
	}
}
