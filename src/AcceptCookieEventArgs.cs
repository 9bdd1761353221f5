using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the AcceptCookie event. Nothing raises that event, so it carries no data.
	/// </summary>
	public class AcceptCookieEventArgs : EventArgs
	{
	}
}
