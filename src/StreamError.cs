using System;

namespace Expand.Net
{
	/// <summary>
	/// Thrown when stored data cannot be read back, such as a settings stream of another version.
	/// </summary>
	[Serializable]
	public class StreamError : Exception
	{
		public StreamError(string message)
			: base(message)
		{
		}
	}
}
