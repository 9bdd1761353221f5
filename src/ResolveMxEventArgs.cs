/*
 * Holds the event data for a domain's mail exchanger lookup. The domain is fixed at construction,
 * while MxList and Handled stay settable, so a handler can hand back a different list and change
 * the flag on the same object.
 */
namespace Expand.Net
{
	/// <include file="Docs/ResolveMxEventArgs" path='docs/member[@name="ResolveMxEventArgs"]/*' />
	public class ResolveMxEventArgs: System.EventArgs
	{
		/// <include file="Docs/ResolveMxEventArgs" path='docs/member[@name="Constructor"]/*' />
		public ResolveMxEventArgs(string domain, string[] mxList, bool handled)
		{
			this.domain = domain;
			// The array reference is stored, not copied, so later changes the caller makes to its
			// elements show through MxList.
			this.mxList = mxList;
			this.handled = handled;
		}
		//---------------------------------------------------------------------
		private string domain;
		private string[] mxList;
		private bool handled;
		//---------------------------------------------------------------------
		/// <include file="Docs/ResolveMxEventArgs" path='docs/member[@name="Domain"]/*' />
		public string Domain
		{
			get {return domain;}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/ResolveMxEventArgs" path='docs/member[@name="MxList"]/*' />
		public string[] MxList
		{
			get {return mxList;}
			set {mxList = value;}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/ResolveMxEventArgs" path='docs/member[@name="Handled"]/*' />
		public bool Handled
		{
			get {return handled;}
			set {handled = value;}
		}		
	}
}
