using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the HttpResponse event. Nothing raises that event yet, so it carries no data.
	/// </summary>
	public class HttpResponseEventArgs : EventArgs
	{
	}
}
