using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseAttribute event.
	/// </summary>
	public class ParseAttributeEventArgs : EventArgs
	{
	}
}
