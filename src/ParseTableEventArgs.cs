using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseTable event.
	/// </summary>
	public class ParseTableEventArgs : EventArgs
	{
	}
}
