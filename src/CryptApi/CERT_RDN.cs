/*
 * One relative distinguished name: cRDNAttr CERT_RDN_ATTR items, in native memory at rgRDNAttr.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_RDN
	{
		public int cRDNAttr;
		public IntPtr rgRDNAttr;
	}
}
