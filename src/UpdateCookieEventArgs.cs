using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the UpdateCookie event. Nothing raises that event yet, so it carries no data.
	/// </summary>
	public class UpdateCookieEventArgs : EventArgs
	{
	}
}
