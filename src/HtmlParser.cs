using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Net;

namespace Expand.Net
{
	/// <summary>
	/// Parses an HTML page into a list of tags and text runs and collects its forms and meta tags.
	/// </summary>
	public class HtmlParser : System.ComponentModel.Component
	{
		#region Fields
		ParseMethod parseMethod;
		HtmlTagList tags;
		HtmlFormList forms;
		HtmlMetaTagList metaTags;

		/// <summary>
		/// Shared keys for the handlers in the component's Events list.
		/// </summary>
		static readonly object parseForm    = new object();
		static readonly object parseMetaTag = new object();

		/// <summary>
		/// Tags that hold no content, so they never own the tags after them.
		/// </summary>
		static readonly string[] emptyTags = {"area", "base", "br", "col", "embed", "frame", "hr",
			"img", "input", "link", "meta", "param", "source", "wbr"};

		/// <summary>
		/// Tags whose content is plain text up to their closing tag.
		/// </summary>
		static readonly string[] rawTextTags = {"script", "style", "textarea"};
		#endregion

		#region Private methods
		static bool IsWhiteSpace(string html, int pos)
		{
			return (pos < html.Length) && Char.IsWhiteSpace(html[pos]);
		}

		static int SkipWhiteSpace(string html, int pos)
		{
			while (IsWhiteSpace(html, pos))
				pos++;
			return pos;
		}

		static int EndOf(string html, string value, int pos)
		{
			int index = html.IndexOf(value, pos, StringComparison.OrdinalIgnoreCase);
			if (index < 0)
				return html.Length;
			else
				return index;
		}

		static string ReadName(string html, ref int pos)
		{
			int start = pos;
			while ((pos < html.Length) && !IsWhiteSpace(html, pos) && (html[pos] != '>') && (html[pos] != '/'))
				pos++;
			return html.Substring(start, pos - start);
		}

		/// <summary>
		/// A '&lt;' starts markup only when a name, '/', '!' or '?' follows it; otherwise it is text.
		/// </summary>
		static int FindMarkup(string html, int pos)
		{
			int start = html.IndexOf('<', pos);
			while ((start >= 0) && (start + 1 < html.Length))
			{
				char c = html[start + 1];
				if (Char.IsLetter(c) || (c == '/') || (c == '!') || (c == '?'))
					return start;
				start = html.IndexOf('<', start + 1);
			}
			return -1;
		}

		static HtmlTag TopOf(ArrayList openTags)
		{
			if (openTags.Count > 0)
				return (HtmlTag)openTags[openTags.Count - 1];
			else
				return null;
		}

		void AddTag(HtmlTag tag)
		{
			if (tag.IsText ? (parseMethod == ParseMethod.TagsOnly) : (parseMethod == ParseMethod.TextOnly))
				return;
			if (tags.Last != null)
				tags.Last.nextTag = tag;
			tags.Add(tag);
		}

		void AddText(string html, int start, int end, HtmlTag owner)
		{
			string text = html.Substring(start, end - start);
			// Runs of white space between tags are not kept.
			if (text.Trim().Length == 0)
				return;
			HtmlTag tag = new HtmlTag("", text, owner, this);
			tag.isText = true;
			tag.innerTextPos = start;
			AddTag(tag);
		}

		HtmlTag CreateTag(string name, string tagSource, HtmlTag owner)
		{
			string nameLow = name.ToLower(CultureInfo.InvariantCulture);
			if (nameLow.Equals("form"))
				return new HtmlForm(name, tagSource, owner, this);
			else if (nameLow.Equals("meta"))
				return new HtmlMetaTag(name, tagSource, owner, this);
			else
				return new HtmlTag(name, tagSource, owner, this);
		}

		/// <summary>
		/// A closing tag closes the innermost open tag of its name and all open inside it, and has
		/// that tag's owner. A closing tag that matches no open tag closes nothing.
		/// </summary>
		int ParseClosingTag(string html, int start, ArrayList openTags)
		{
			int pos = start + 2;
			string name = ReadName(html, ref pos);
			pos = Math.Min(EndOf(html, ">", pos) + 1, html.Length);

			HtmlTag owner = TopOf(openTags);
			for (int i = openTags.Count - 1; i >= 0; i--)
			{
				HtmlTag openTag = (HtmlTag)openTags[i];
				if (String.Compare(openTag.Name, name, true, CultureInfo.InvariantCulture) == 0)
				{
					owner = openTag.Owner;
					openTags.RemoveRange(i, openTags.Count - i);
					break;
				}
			}

			HtmlTag tag = new HtmlTag(name, html.Substring(start, pos - start), owner, this);
			tag.isClosingTag = true;
			tag.innerTextPos = pos;
			AddTag(tag);
			return pos;
		}

		/// <summary>
		/// Attributes may be quoted, unquoted or bare (a bare one has an empty value). A tag that
		/// is never closed by '&gt;' runs to the end of the page.
		/// </summary>
		int ParseTag(string html, int start, ArrayList openTags)
		{
			int pos = start + 1;
			string name = ReadName(html, ref pos);
			ArrayList attributes = new ArrayList();
			bool selfClosed = false;
			while (true)
			{
				while (IsWhiteSpace(html, pos) || ((pos < html.Length) && (html[pos] == '/')))
				{
					selfClosed = (html[pos] == '/');
					pos++;
				}
				if ((pos >= html.Length) || (html[pos] == '>'))
					break;
				selfClosed = false;

				int nameStart = pos;
				do
					pos++;
				while ((pos < html.Length) && !IsWhiteSpace(html, pos) && (html[pos] != '=') && (html[pos] != '>')
					&& (html[pos] != '/'));
				string attributeName = html.Substring(nameStart, pos - nameStart);
				string attributeValue = "";
				int valuePos = nameStart;

				int next = SkipWhiteSpace(html, pos);
				if ((next < html.Length) && (html[next] == '='))
				{
					pos = SkipWhiteSpace(html, next + 1);
					if ((pos < html.Length) && ((html[pos] == '"') || (html[pos] == '\'')))
					{
						valuePos = pos + 1;
						int valueEnd = EndOf(html, html[pos].ToString(), valuePos);
						attributeValue = html.Substring(valuePos, valueEnd - valuePos);
						pos = Math.Min(valueEnd + 1, html.Length);
					}
					else
					{
						valuePos = pos;
						while ((pos < html.Length) && !IsWhiteSpace(html, pos) && (html[pos] != '>'))
							pos++;
						attributeValue = html.Substring(valuePos, pos - valuePos);
					}
				}
				attributes.Add(new object[] {attributeName, WebUtility.HtmlDecode(attributeValue), valuePos});
			}
			pos = Math.Min(pos + 1, html.Length);

			string nameLow = name.ToLower(CultureInfo.InvariantCulture);
			HtmlTag owner = TopOf(openTags);
			// A table cell goes into the innermost open tag that accepts table cells.
			if (nameLow.Equals("td") || nameLow.Equals("th"))
				while ((owner != null) && !owner.CanAddTableCellTag())
					owner = owner.Owner;

			HtmlTag tag = CreateTag(name, html.Substring(start, pos - start), owner);
			tag.innerTextPos = pos;
			AddTag(tag);
			tag.BeforeParseTag();
			foreach (object[] attribute in attributes)
				tag.Attributes.AddAttribute(new HtmlAttribute((string)attribute[0], (string)attribute[1], tag, (int)attribute[2]));
			tag.AfterParseTag();

			if (!selfClosed && (Array.IndexOf(emptyTags, nameLow) < 0))
				openTags.Add(tag);
			if (Array.IndexOf(rawTextTags, nameLow) >= 0)
			{
				int end = EndOf(html, "</" + name, pos);
				AddText(html, pos, end, tag);
				pos = end;
			}
			return pos;
		}
		#endregion

		#region Event raising methods
		/// <summary>
		/// Raises the ParseForm event.
		/// </summary>
		protected internal virtual void OnParseForm(ParseFormEventArgs e)
		{
			ParseFormEventHandler handler = (ParseFormEventHandler)Events[parseForm];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises the ParseMetaTag event.
		/// </summary>
		protected internal virtual void OnParseMetaTag(ParseMetaTagEventArgs e)
		{
			ParseMetaTagEventHandler handler = (ParseMetaTagEventHandler)Events[parseMetaTag];
			if (handler != null)
				handler(this, e);
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the HtmlParser class.
		/// </summary>
		public HtmlParser()
		{
			parseMethod = ParseMethod.All;
			tags        = new HtmlTagList();
			forms       = new HtmlFormList();
			metaTags    = new HtmlMetaTagList();
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Parses the page, replacing the results of any earlier parse.
		/// </summary>
		public void Parse(string html)
		{
			tags.Clear();
			forms.Clear();
			metaTags.Clear();
			// The open tags, innermost last: the innermost one owns the next tag or text.
			ArrayList openTags = new ArrayList();
			int pos = 0;
			while (pos < html.Length)
			{
				int start = FindMarkup(html, pos);
				AddText(html, pos, (start < 0) ? html.Length : start, TopOf(openTags));
				if (start < 0)
					break;

				// Comments, declarations and processing instructions are skipped.
				if (String.CompareOrdinal(html, start, "<!--", 0, 4) == 0)
					pos = Math.Min(EndOf(html, "-->", start + 4) + 3, html.Length);
				else if ((html[start + 1] == '!') || (html[start + 1] == '?'))
					pos = Math.Min(EndOf(html, ">", start) + 1, html.Length);
				else if (html[start + 1] == '/')
					pos = ParseClosingTag(html, start, openTags);
				else
					pos = ParseTag(html, start, openTags);
			}
		}

		/// <summary>
		/// Adds an input, select or textarea tag to the Controls of the form that encloses it.
		/// </summary>
		internal void AddToControls(HtmlTag control, HtmlTag owner)
		{
			while ((owner != null) && !(owner is HtmlForm))
				owner = owner.Owner;
			if (owner != null)
				((HtmlForm)owner).Controls.Add(control);
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Selects whether tags, text runs or both are kept in Tags.
		/// </summary>
		[DefaultValue(ParseMethod.All)]
		public ParseMethod ParseMethod
		{
			get
			{
				return parseMethod;
			}
			set
			{
				parseMethod = value;
			}
		}

		/// <summary>
		/// The tags and text runs of the page in their order.
		/// </summary>
		[Browsable(false)]
		public HtmlTagList Tags
		{
			get { return tags; }
		}

		/// <summary>
		/// The forms of the page.
		/// </summary>
		[Browsable(false)]
		public HtmlFormList Forms
		{
			get { return forms; }
		}

		/// <summary>
		/// The meta tags of the page.
		/// </summary>
		[Browsable(false)]
		public HtmlMetaTagList MetaTags
		{
			get { return metaTags; }
		}
		#endregion

		#region Public events
		/// <summary>
		/// Occurs when a form tag has been parsed.
		/// </summary>
		public event ParseFormEventHandler ParseForm
		{
			add     { Events.AddHandler(parseForm, value);    }
			remove  { Events.RemoveHandler(parseForm, value); }
		}

		/// <summary>
		/// Occurs when a meta tag has been parsed.
		/// </summary>
		public event ParseMetaTagEventHandler ParseMetaTag
		{
			add     { Events.AddHandler(parseMetaTag, value);    }
			remove  { Events.RemoveHandler(parseMetaTag, value); }
		}
		#endregion
	}
}
