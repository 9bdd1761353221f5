using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseTag event.
	/// </summary>
	public class ParseTagEventArgs : EventArgs
	{
	}
}
