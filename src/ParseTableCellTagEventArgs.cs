using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseTableCellTag event.
	/// </summary>
	public class ParseTableCellTagEventArgs : EventArgs
	{
	}
}
