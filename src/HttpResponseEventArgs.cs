using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the HttpResponse event. Nothing raises that event, so it carries no data.
	/// </summary>
	public class HttpResponseEventArgs : EventArgs
	{
	}
}
