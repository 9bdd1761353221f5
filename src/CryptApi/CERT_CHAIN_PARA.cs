/*
 * Chain-building parameters for CertGetCertificateChain; cbSize holds this struct's marshaled
 * size.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_CHAIN_PARA
	{
		public int cbSize;
		public CERT_USAGE_MATCH RequestedUsage;
	}
}
