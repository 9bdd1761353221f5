using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseFrame event.
	/// </summary>
	public class ParseFrameEventArgs : EventArgs
	{
	}
}
