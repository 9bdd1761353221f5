/*
 * The usage a built chain has to match: dwType says how the identifiers in Usage are combined.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_USAGE_MATCH
	{
		public int dwType;
		public CERT_ENHKEY_USAGE Usage;
	}
}
