using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseMetaTag event.
	/// </summary>
	public class ParseMetaTagEventArgs : EventArgs
	{
		private HtmlMetaTag metaTag;

		/// <summary>
		/// Initializes a new instance of the ParseMetaTagEventArgs class.
		/// </summary>
		public ParseMetaTagEventArgs(HtmlMetaTag metaTag)
		{
			this.metaTag = metaTag;
		}

		/// <summary>
		/// The parsed tag.
		/// </summary>
		public HtmlMetaTag MetaTag
		{
			get { return metaTag; }
		}
	}
}
