using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the Cookie event. Nothing raises that event yet, so it carries no data.
	/// </summary>
	public class CookieEventArgs : EventArgs
	{
	}
}
