using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the HttpAuthenticate event. Nothing raises that event, so it carries no data.
	/// </summary>
	public class HttpAuthenticateEventArgs : EventArgs
	{
	}
}
