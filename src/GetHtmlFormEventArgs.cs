using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the GetHtmlForm event. Nothing raises that event yet, so it carries no data.
	/// </summary>
	public class GetHtmlFormEventArgs : EventArgs
	{
	}
}
