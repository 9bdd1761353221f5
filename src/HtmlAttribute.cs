/*
 * Records one attribute parsed from an HTML tag: its name, its value, the tag that owns it, and a
 * position supplied by whoever creates it. Every value is set once in the constructor and exposed
 * read-only.
 */
namespace Expand.Net
{
	/// <include file='Docs/HtmlAttribute.xml' path='docs/class[@name="HtmlAttribute"]/*' />
	public class HtmlAttribute
	{
		private string name;
		private string theValue;
		private HtmlTag owner;
		private int innerTextPos = 0;

		/// <include file='Docs/HtmlAttribute.xml' path='docs/member[@name="T:Expand.Net.HtmlAttribute"]/*' />
		public HtmlAttribute(string name, string theValue, HtmlTag owner, int innerTextPos)
		{
			this.name = name;
			this.theValue = theValue;
			// Keeping the owning tag lets code reach the tag from an attribute without searching a
			// tag list.
			this.owner = owner;
			this.innerTextPos = innerTextPos;
		}

		/// <include file='Docs/HtmlAttribute.xml' path='docs/member[@name="P:Expand.Net.HtmlAttribute.Name"]/*' />
		public string Name
		{
			get{ return name; }
		}

		/// <include file='Docs/HtmlAttribute.xml' path='docs/member[@name="P:Expand.Net.HtmlAttribute.Value"]/*' />
		public string Value
		{
			get{ return theValue; }
		}

		/// <include file='Docs/HtmlAttribute.xml' path='docs/member[@name="P:Expand.Net.HtmlAttribute.Owner"]/*' />
		public HtmlTag Owner
		{
			get{ return owner; }
		}

		/// <include file='Docs/HtmlAttribute.xml' path='docs/member[@name="P:Expand.Net.HtmlAttribute.InnerTextPos"]/*' />
		public int InnerTextPos
		{
			get{ return innerTextPos; }
		}
	}
}
