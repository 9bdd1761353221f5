using System.Collections;

namespace Expand.Net
{
	/// <summary>
	/// A list of news group articles
	/// </summary>
	public class NntpArticleList : CollectionBase
	{
		/// <summary>
		/// Adds an article to the list
		/// </summary>
		public void Add(NntpArticleItem item)
		{
			List.Add(item);
		}

		/// <summary>
		/// Finds the article by its number; null when there is none
		/// </summary>
		public NntpArticleItem FindArticle(int articleNo)
		{
			foreach (NntpArticleItem item in InnerList)
			{
				if (item.ArticleNo == articleNo)
					return item;
			}
			return null;
		}

		/// <summary>
		/// Finds the article by its Message-ID, with or without the angle brackets; null when
		/// there is none
		/// </summary>
		public NntpArticleItem FindArticle(string messageID)
		{
			messageID = NntpUtils.GetNormMessageID(messageID);
			foreach (NntpArticleItem item in InnerList)
			{
				if (NntpUtils.GetNormMessageID(item.MessageID) == messageID)
					return item;
			}
			return null;
		}

		/// <summary>
		/// Sorts the articles by number
		/// </summary>
		public void Sort()
		{
			InnerList.Sort(new ArticleNoComparer());
		}

		/// <summary>
		/// Returns the article at index
		/// </summary>
		public NntpArticleItem this[int index]
		{
			get { return (NntpArticleItem)InnerList[index]; }
		}

		private class ArticleNoComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return ((NntpArticleItem)x).ArticleNo.CompareTo(((NntpArticleItem)y).ArticleNo);
			}
		}
	}
}
