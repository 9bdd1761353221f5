/*
 * Represents one node of a parsed HTML document, and a list type that holds such nodes. Each
 * HtmlTag keeps its name, source text, owning tag, attributes and a link to the next node. Its
 * internal fields (isText, nextTag, isClosingTag, innerTextPos) are written directly by code in
 * the same assembly. BeforeParseTag and AfterParseTag are hooks that subclasses such as HtmlForm
 * override to register themselves with the parser. HtmlTagList offers lookups by tag name or
 * attribute value that ignore case, optionally starting from a given tag.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
	/// <include file='Docs/HtmlTag.xml' path='docs/class[@name="HtmlTag"]/*' />
	public class HtmlTag
	{
		private HtmlAttributeList attributes;
		private HtmlTag owner;
		private string name;
		internal bool isText;
		private string tagSource;
		private HtmlParser parser;
		internal HtmlTag nextTag;
		internal bool isClosingTag;
		internal int innerTextPos;

		/// <exclude/>
		protected internal virtual void BeforeParseTag()
		{
		}

		/// <exclude/>
		protected internal virtual void AfterParseTag()
		{
			// Only input, select and textarea count as controls. The name match ignores case, so
			// <INPUT> qualifies. Each such tag is handed to Parser.AddToControls together with its
			// owner.
			string nameLow = Name.ToLower( CultureInfo.InvariantCulture);
			if (nameLow.Equals("input") || nameLow.Equals("select") || nameLow.Equals("textarea"))
				Parser.AddToControls(this, Owner);
		}

		/// <exclude/>
		protected internal virtual bool CanAddTableCellTag()
		{
			// The base class returns true for every tag; subclasses can override this to return
			// false.
			return true;
		}

		/// <summary>
		/// The fields that are filled in later start at neutral values: not text, no next node, not
		/// a closing tag, position 0.
		/// </summary>
		public HtmlTag(string name, string tagSource, HtmlTag owner, HtmlParser parser)
		{
			attributes = new HtmlAttributeList();
			this.name = name;
			this.tagSource = tagSource;
			this.owner = owner;
			this.parser = parser;
			isText = false;
			nextTag = null;
			isClosingTag = false;
			innerTextPos = 0;
		}

		public HtmlTag Owner
		{
			get{ return owner; }
		}

		public string Name
		{
			get{ return name; }
		}

		public bool IsText
		{
			get{ return isText; }
		}

		public string TagSource
		{
			get{ return tagSource; }
		}

		public string Text
		{
			get
			{
				// When a non-text tag is followed directly by a text node with a different owner,
				// that node's text is returned instead of the tag's own source. Text nodes, and
				// tags without such a neighbour, return TagSource. The recursion stops after one
				// step, because the next node is text.
				if (!IsText && (NextTag != null) && NextTag.IsText && (NextTag.Owner != Owner))
					return NextTag.Text;
				else
					return TagSource;
			}
		}

		public HtmlParser Parser
		{
			get{ return parser; }
		}

		public HtmlTag NextTag
		{
			get{ return nextTag; }
		}

		public bool IsClosingTag
		{
			get{ return isClosingTag; }
		}

		public int InnerTextPos
		{
			get{ return innerTextPos; }
		}

		public HtmlAttributeList Attributes
		{
			get{ return attributes; }
		}
	}

	/// <include file='Docs/HtmlTag.xml' path='docs/class[@name="HtmlTagList"]/*' />
	public class HtmlTagList : ICollection
		
	{
		private ArrayList list;

		private int GetStartFromIndex(HtmlTag startFrom)
		{
			// A null startFrom, or one not in this list, starts the search at 0. Otherwise the
			// search starts at startFrom's own index, so startFrom itself can match.
			if (startFrom != null)
			{
				int index = list.IndexOf(startFrom);
				if (index <= -1)
					return 0;
				else
					return index;
			}
			else
				return 0;
		}

		/// <exclude/>
		protected internal void Add(HtmlTag item)
		{
			// Only this assembly and subclasses can change the contents, so outside callers see a
			// read-only list.
			list.Add(item);
		}
		/// <exclude/>
		protected internal void Clear()
		{
			list.Clear();
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="M:Expand.Net.HtmlTagList.#ctor"]/*' />
		public HtmlTagList()
		{
			list = new ArrayList();
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="M:Expand.Net.HtmlTagList.TagByName(System.String)"]/*' />
		public HtmlTag TagByName(string name)
		{
			return TagByName(name, null);
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="M:Expand.Net.HtmlTagList.TagByName(System.String,Expand.Net.HtmlTag)"]/*' />
		public HtmlTag TagByName(string name, HtmlTag startFrom)
		{
			// Linear scan that returns the first tag at or after the start whose name matches,
			// ignoring case.
			string nameLow = name.ToLower( CultureInfo.InvariantCulture);
			for(int i = GetStartFromIndex(startFrom); i < list.Count; i=i+1)
			{
				HtmlTag item = (HtmlTag)list[i];

				if ( item.Name.ToLower( CultureInfo.InvariantCulture).Equals(nameLow))
					return item;
			}
			return null;
		}
		
		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="M:Expand.Net.HtmlTagList.TagByAttributeName(System.String,System.String,System.String)"]/*' />
		public HtmlTag TagByAttributeName(string name, string attributeName, string attributeValue)
		{
			return TagByAttributeName(name, attributeName, attributeValue, null);
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="M:Expand.Net.HtmlTagList.TagByAttributeName(System.String,System.String,System.String,Expand.Net.HtmlTag)"]/*' />
		public HtmlTag TagByAttributeName(string name, string attributeName, string attributeValue, HtmlTag startFrom)
		{
			string nameLow = name.ToLower( CultureInfo.InvariantCulture);
			// The tag name, the attribute name (through AttributeByName) and the attribute value
			// all ignore case. For example, ("FORM", "name", "Login") matches <form NAME="login">.
			string attributeValueLow = attributeValue.ToLower( CultureInfo.InvariantCulture);
			for(int i = GetStartFromIndex(startFrom); i < list.Count; i=i+1)
			{
				HtmlTag item = (HtmlTag)list[i];
				
				if ( item.Name.ToLower( CultureInfo.InvariantCulture).Equals(nameLow))
				{
					// now find attribute and its value
					HtmlAttribute attribute = item.Attributes.AttributeByName(attributeName);
					if (attribute != null)
						if ( attribute.Value.ToLower( CultureInfo.InvariantCulture).Equals( attributeValueLow))
							return item;
				}
			}
			return null;
		}
		
		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="M:Expand.Net.HtmlTagList.IndexOf(Expand.Net.HtmlTag)"]/*' />
		public int IndexOf(HtmlTag tag)
		{
			return list.IndexOf(tag);
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="P:Expand.Net.HtmlTagList.First"]/*' />
		public HtmlTag First
		{
			get
			{
				// First and Last return null on an empty list instead of throwing.
				if (Count > 0)
					return this[0];
				else
					return null;
			}
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="P:Expand.Net.HtmlTagList.Last"]/*' />
		public HtmlTag Last
		{
			get
			{
				if (Count > 0)
					return this[Count-1];
				else
					return null;
			}
		}

		/// <include file='Docs/HtmlTag.xml' path='docs/member[@name="P:Expand.Net.HtmlTagList.Item(System.Int32)"]/*' />
		public HtmlTag this[int index]
		{
			get{ return (HtmlTag)list[index]; }
		}
		/// <exclude/>
		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}

		/// <exclude/>
		public int Count
		{
			get{ return list.Count; }
		}

		/// <exclude/>
		public bool IsSynchronized
		{
			get{ return list.IsSynchronized;}
		}
		/// <exclude/>
		public object SyncRoot
		{
			get{ return list.SyncRoot;}
		}
		/// <exclude/>
		public void CopyTo(Array array, int index)
		{
			list.CopyTo(array, index);
		}
	}
}
