using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseLink event.
	/// </summary>
	public class ParseLinkEventArgs : EventArgs
	{
	}
}
