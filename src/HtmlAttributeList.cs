/*
 * Holds a tag's attributes in the order they were added. Only code in the same assembly can add
 * entries, through AddAttribute. Name lookups ignore case under the invariant culture and return
 * the first match, so a repeated attribute resolves to its earlier occurrence. The ICollection
 * members forward to the inner ArrayList.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net
{
	/// <include file='Docs/HtmlAttributeList.xml' path='docs/class[@name="HtmlAttributeList"]/*' />
	public class HtmlAttributeList : ICollection
		
	{
		private ArrayList list;

		internal void AddAttribute(HtmlAttribute attribute)
		{
			list.Add(attribute);
		}

		/// <include file='Docs/HtmlAttributeList.xml' path='docs/member[@name="M:Expand.Net.HtmlAttributeList.#ctor"]/*' />
		public HtmlAttributeList()
		{
			list = new ArrayList();
		}

		/// <include file='Docs/HtmlAttributeList.xml' path='docs/member[@name="P:Expand.Net.HtmlAttributeList.Item(System.Int32)"]/*' />
		public HtmlAttribute this[int index]
		{
			get{ return (HtmlAttribute)list[index]; }
		}

		/// <include file='Docs/HtmlAttributeList.xml' path='docs/member[@name="M:Expand.Net.HtmlAttributeList.AttributeByName(System.String)"]/*' />
		public HtmlAttribute AttributeByName(string name)
		{
			// Both sides are lowered with the invariant culture, so "NAME" finds "name". The
			// search is a linear scan in insertion order.
			string nameLow = name.ToLower( CultureInfo.InvariantCulture);
			foreach(HtmlAttribute item in list)
			{
				if ( item.Name.ToLower( CultureInfo.InvariantCulture).Equals(nameLow))
					return item;
			}
			return null;
		}
		
		/// <include file='Docs/HtmlAttributeList.xml' path='docs/member[@name="M:Expand.Net.HtmlAttributeList.AttributeValue(System.String)"]/*' />
		public string AttributeValue(string name)
		{
			// A missing attribute yields an empty string rather than null, so properties such as
			// FormName and Content never return null.
			HtmlAttribute attribute = AttributeByName(name);
			if(attribute != null)
				return attribute.Value;
			else
				return "";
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
