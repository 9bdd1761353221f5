using System;

namespace Expand.Net
{
	/// <summary>
	/// Represents the interface for async status objects.
	/// </summary>
	internal interface IAsyncStatusObject
	{
		/// <summary>
		/// Carries an exception from the async operation to whoever reads the status.
		/// </summary>
		Exception exception { get; set; }
	}
}
