namespace Expand.Net
{
	using System;
	using System.Collections.Specialized;
	using System.Globalization;

	/// <summary>
	/// A StringCollection with the helpers the clients use on reply and header lists.
	/// </summary>
	[Serializable]
	public class StringCollectionEx : StringCollection
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="StringCollectionEx"/> class.
		/// </summary>
		public StringCollectionEx()
		{
		}

		/// <summary>
		/// Copies the items into a new array.
		/// </summary>
		public string[] ToArray()
		{
			string[] result = new string[Count];
			CopyTo(result, 0);
			return result;
		}

		/// <summary>
		/// Adds each line of text as an item, after clearing the list when clear is true.
		/// </summary>
		public void AddTextStr(string text, bool clear)
		{
			StringUtils.AssignStringCollection(this, text, clear);
		}

		/// <summary>
		/// True when an item equals value, compared without regard to case when ignoreCase is true.
		/// </summary>
		public bool Contains(string value, bool ignoreCase)
		{
			foreach (string s in this)
			{
				if (string.Compare(s, value, ignoreCase, CultureInfo.InvariantCulture) == 0) return true;
			}
			return false;
		}

		/// <summary>
		/// Joins the items with separator between them.
		/// </summary>
		public string ToString(string separator)
		{
			return string.Join(separator, ToArray());
		}
	}
}
