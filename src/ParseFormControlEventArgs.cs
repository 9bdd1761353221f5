using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the ParseFormControl event.
	/// </summary>
	public class ParseFormControlEventArgs : EventArgs
	{
	}
}
