using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides data for the DataAdded event. The message raises its DataAdded event with
	/// BodyDataAddedEventArgs, which carry the body and its data.
	/// </summary>
	public class DataAddedEventArgs : EventArgs
	{
	}
}
