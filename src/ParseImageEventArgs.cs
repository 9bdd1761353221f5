using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseImage event.
	/// </summary>
	public class ParseImageEventArgs : EventArgs
	{
	}
}
