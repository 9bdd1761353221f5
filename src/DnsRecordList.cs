using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
	public class DnsRecordList : IEnumerable
	{
		private ArrayList list;

		public DnsRecordList()
		{
			list = new ArrayList();
		}

		public void Add(DnsRecord record)
		{
			list.Add(record);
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

		public DnsRecord this[int index]
		{
			get { return (DnsRecord)list[index]; }
		}

		/// <summary>
		/// The first record with the name, compared ignoring case; null when there is none.
		/// </summary>
		public DnsRecord this[string name]
		{
			get
			{
				foreach (DnsRecord record in list)
				{
					if (string.Compare(record.Name, name, true, CultureInfo.InvariantCulture) == 0)
					{
						return record;
					}
				}
				return null;
			}
		}
	}
}
