using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
	public class DnsRecordList : CollectionBase
	{
		public void Add(DnsRecord record)
		{
			InnerList.Add(record);
		}

		public DnsRecord this[int index]
		{
			get { return (DnsRecord)InnerList[index]; }
		}

		/// <summary>
		/// The first record with the name, compared ignoring case; null when there is none.
		/// </summary>
		public DnsRecord this[string name]
		{
			get
			{
				foreach (DnsRecord record in InnerList)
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
