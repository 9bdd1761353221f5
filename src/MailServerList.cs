using System;
using System.Collections;

namespace Expand.Net
{
	public class MailServerList : IEnumerable
	{
		private ArrayList list;

		public MailServerList()
		{
			list = new ArrayList();
		}

		/// <summary>
		/// Inserts by ascending preference, after the servers of equal preference, so the first
		/// server is the preferred one.
		/// </summary>
		public void AddSorted(MailServerInfo server)
		{
			int index = 0;
			while ((index < list.Count) && (this[index].Preference <= server.Preference))
			{
				index++;
			}
			list.Insert(index, server);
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

		public MailServerInfo this[int index]
		{
			get { return (MailServerInfo)list[index]; }
		}
	}
}
