using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The header, trailer and maximum message sizes of a TLS record in the current context.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SecPkgContext_StreamSizes
	{
		public int cbHeader;
		public int cbTrailer;
		public int cbMaximumMessage;
		public int cBuffers;
		public int cbBlockSize;
	}
}
