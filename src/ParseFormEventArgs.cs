using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseForm event.
	/// </summary>
	public class ParseFormEventArgs : EventArgs
	{
		private HtmlForm form;

		/// <summary>
		/// Initializes a new instance of the ParseFormEventArgs class.
		/// </summary>
		public ParseFormEventArgs(HtmlForm form)
		{
			this.form = form;
		}

		/// <summary>
		/// The parsed tag.
		/// </summary>
		public HtmlForm Form
		{
			get { return form; }
		}
	}
}
