using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseTableRow event.
	/// </summary>
	public class ParseTableRowEventArgs : EventArgs
	{
	}
}
