using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the HttpRedirect event. Nothing raises that event, so it carries no data.
	/// </summary>
	public class HttpRedirectEventArgs : EventArgs
	{
	}
}
