namespace Expand.Net
{
	using System;

	/// <summary>
	/// Arguments for the CommandSent event.
	/// </summary>
	public class TcpTextEventArgs : EventArgs
	{
		private string text;

		/// <summary>
		/// Initializes a new instance of the <see cref="TcpTextEventArgs"/> class.
		/// </summary>
		/// <param name="text">Text sent.</param>
		public TcpTextEventArgs(string text)
		{
			this.text = text;
		}

		/// <summary>
		/// Gets the text sent.
		/// </summary>
		public string Text
		{
			get { return text; }
		}
	}
}
