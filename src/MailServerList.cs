using System.Collections;

namespace Expand.Net
{
	public class MailServerList : CollectionBase
	{
		/// <summary>
		/// Inserts by ascending preference, after the servers of equal preference, so the first
		/// server is the preferred one.
		/// </summary>
		public void AddSorted(MailServerInfo server)
		{
			int index = 0;
			while ((index < InnerList.Count) && (this[index].Preference <= server.Preference))
			{
				index++;
			}
			InnerList.Insert(index, server);
		}

		public MailServerInfo this[int index]
		{
			get { return (MailServerInfo)InnerList[index]; }
		}
	}
}
