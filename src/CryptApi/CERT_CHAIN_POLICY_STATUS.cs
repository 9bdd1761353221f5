/*
 * Filled by CertVerifyCertificateChainPolicy; dwError is zero when the chain passes, otherwise the
 * chain and element indexes locate the failure.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_CHAIN_POLICY_STATUS
	{
		public int cbSize;
		public int dwError;
		public int lChainIndex;
		public int lElementIndex;
		public IntPtr pvExtraPolicyStatus;
	}
}
