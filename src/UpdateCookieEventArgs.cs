using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the UpdateCookie event. Nothing raises that event, so it carries no data.
	/// </summary>
	public class UpdateCookieEventArgs : EventArgs
	{
	}
}
