/*
 * Specializes HtmlTag for form elements and provides a typed list of them. Before a form tag is
 * parsed, it adds itself to the parser's Forms list; after parsing, it raises the parser's form
 * event. The Controls list starts empty here and is only exposed, not filled, by this class. The
 * attribute properties read name, action, enctype and method, returning an empty string when one
 * is absent.
 */
using System;

namespace Expand.Net
{
	/// <include file='Docs/HtmlForm.xml' path='docs/class[@name="HtmlForm"]/*' />
	public class HtmlForm : HtmlTag
	{
		private HtmlTagList controls;

		/// <exclude/>
		override protected internal void BeforeParseTag()
		{
			base.BeforeParseTag();
			// Registering before parsing puts forms into Parser.Forms in the order their opening
			// tags are met.
			Parser.Forms.Add(this);
		}

		/// <exclude/>
		override protected internal void AfterParseTag()
		{
			base.AfterParseTag();
			// The base hook runs first, so its control handling for the tag is finished before the
			// form event fires.
			Parser.OnParseForm(	new ParseFormEventArgs(this));
		}

		/// <include file='Docs/HtmlForm.xml' path='docs/member[@name="M:Expand.Net.HtmlForm.#ctor(System.String,System.String,Expand.Net.HtmlTag,Expand.Net.HtmlParser)"]/*' />
		public HtmlForm(string name, string text, HtmlTag owner, HtmlParser parser): base( name, text, owner, parser)
		{
			controls = new HtmlTagList();
		}

		/// <include file='Docs/HtmlForm.xml' path='docs/member[@name="P:Expand.Net.HtmlForm.Controls"]/*' />
		public HtmlTagList Controls
		{
			get { return controls; }
		}

		/// <include file='Docs/HtmlForm.xml' path='docs/member[@name="P:Expand.Net.HtmlForm.FormName"]/*' />
		public string FormName
		{
			get { return Attributes.AttributeValue("name");	}
		}

		/// <include file='Docs/HtmlForm.xml' path='docs/member[@name="P:Expand.Net.HtmlForm.Action"]/*' />
		public string Action
		{
			get { return Attributes.AttributeValue("action"); }
		}
		
		/// <include file='Docs/HtmlForm.xml' path='docs/member[@name="P:Expand.Net.HtmlForm.EncType"]/*' />
		public string EncType
		{
			get { return Attributes.AttributeValue("enctype"); }
		}

		/// <include file='Docs/HtmlForm.xml' path='docs/member[@name="P:Expand.Net.HtmlForm.Method"]/*' />
		public string Method
		{
			get { return Attributes.AttributeValue("method"); }
		}
	}

	/// <include file='Docs/HtmlFormList.xml' path='docs/class[@name="HtmlFormList"]/*' />
	public class HtmlFormList: HtmlTagList
	{
		/// <include file='Docs/HtmlFormList.xml' path='docs/member[@name="M:Expand.Net.HtmlFormList.FormByName(System.String)"]/*' />
		public HtmlForm FormByName(string name)
		{
			return FormByName(name, null);
		}

		/// <include file='Docs/HtmlFormList.xml' path='docs/member[@name="M:Expand.Net.HtmlFormList.FormByName(System.String,Expand.Net.HtmlTag)"]/*' />
		public HtmlForm FormByName(string name, HtmlTag startFrom)
		{
			// Finds the first tag named "form" whose name attribute matches, ignoring case. The
			// search starts at startFrom itself, or at the beginning when startFrom is null or not
			// in this list.
			HtmlTag tag = TagByAttributeName("form", "name", name, startFrom);
			if (tag != null) 
				return (HtmlForm)tag;
			else
				return null;
		}

		/// <include file='Docs/HtmlFormList.xml' path='docs/member[@name="P:Expand.Net.HtmlFormList.Item(System.Int32)"]/*' />
		public HtmlForm this[int index]
		{
			// Casts the base list's entry to HtmlForm.
			get{ return (HtmlForm)base[index]; }
		}
	}
}
