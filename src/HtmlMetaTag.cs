/*
 * Specializes HtmlTag for meta elements. Before parsing, the tag adds itself to the parser's
 * MetaTags list; after parsing, it raises the parser's meta-tag event. MetaName, Content and
 * HttpEquiv read the matching attributes, returning an empty string when one is missing.
 * HtmlMetaTagList only adds a typed indexer.
 */
using System;

namespace Expand.Net
{
	/// <include file='Docs/HtmlMetaTag.xml' path='docs/class[@name="HtmlMetaTag"]/*' />
	public class HtmlMetaTag: HtmlTag
	{
		/// <exclude/>
		override protected internal void BeforeParseTag()
		{
			base.BeforeParseTag();
			// Meta tags enter Parser.MetaTags in the order they are met.
			Parser.MetaTags.Add(this);
		}

		/// <exclude/>
		override protected internal void AfterParseTag()
		{
			base.AfterParseTag();
			// The base hook runs first, then the event fires with this tag as its argument.
			Parser.OnParseMetaTag( new ParseMetaTagEventArgs(this));
		}

		/// <include file='Docs/HtmlMetaTag.xml' path='docs/member[@name="M:Expand.Net.HtmlMetaTag.#ctor(System.String,System.String,Expand.Net.HtmlTag,Expand.Net.HtmlParser)"]/*' />
		public HtmlMetaTag(string name, string text, HtmlTag owner, HtmlParser parser) : base(name, text, owner, parser)
		{
		}
		
		/// <include file='Docs/HtmlMetaTag.xml' path='docs/member[@name="P:Expand.Net.HtmlMetaTag.MetaName"]/*' />
		public string MetaName
		{
			get { return Attributes.AttributeValue("name"); }
		}

		/// <include file='Docs/HtmlMetaTag.xml' path='docs/member[@name="P:Expand.Net.HtmlMetaTag.Content"]/*' />
		public string Content
		{
			get { return Attributes.AttributeValue("content");	}
		}

		/// <include file='Docs/HtmlMetaTag.xml' path='docs/member[@name="P:Expand.Net.HtmlMetaTag.HttpEquiv"]/*' />
		public string HttpEquiv
		{
			get { return Attributes.AttributeValue("http-equiv"); }
		}
	}

	/// <include file='Docs/HtmlMetaTagList.xml' path='docs/class[@name="HtmlMetaTagList"]/*' />
	public class HtmlMetaTagList: HtmlTagList
	{
		/// <include file='Docs/HtmlMetaTagList.xml' path='docs/member[@name="P:Expand.Net.HtmlMetaTagList.Item(System.Int32)"]/*' />
		public HtmlMetaTag this[int index]
		{
			get{ return (HtmlMetaTag)base[index]; }
		}
	}
}
