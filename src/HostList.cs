using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
	public class HostList : IEnumerable
	{
		private ArrayList list;

		public HostList()
		{
			list = new ArrayList();
		}

		public void Add(HostInfo host)
		{
			list.Add(host);
		}

		public void Clear()
		{
			list.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}

		public int Count
		{
			get { return list.Count; }
		}

		public HostInfo this[int index]
		{
			get { return (HostInfo)list[index]; }
		}

		/// <summary>
		/// The first host with the name, compared ignoring case; null when there is none.
		/// </summary>
		public HostInfo this[string hostName]
		{
			get
			{
				foreach (HostInfo host in list)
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
