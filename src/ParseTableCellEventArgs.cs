using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseTableCell event.
	/// </summary>
	public class ParseTableCellEventArgs : EventArgs
	{
	}
}
