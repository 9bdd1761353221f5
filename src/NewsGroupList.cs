using System.Collections;

namespace Expand.Net
{
	/// <summary>
	/// A list of news groups
	/// </summary>
	public class NewsGroupList : CollectionBase
	{
		/// <summary>
		/// Adds a group to the list
		/// </summary>
		public void Add(NewsGroupItem item)
		{
			List.Add(item);
		}

		/// <summary>
		/// Finds the group by its name, which is case-sensitive; null when there is none
		/// </summary>
		public NewsGroupItem FindGroup(string name)
		{
			foreach (NewsGroupItem item in InnerList)
			{
				if (item.Name == name)
					return item;
			}
			return null;
		}
	}
}
