/*
 * A list of enhanced key usages: cUsageIdentifier pointers to ANSI OID strings at
 * rgpszUsageIdentifier.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_ENHKEY_USAGE
	{
		public int cUsageIdentifier;
		public IntPtr rgpszUsageIdentifier;
	}
}
