/*
 * A decoded distinguished name: cRDN CERT_RDN items, in native memory at rgRDN.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_NAME_INFO
	{
		public int cRDN;
		public IntPtr rgRDN;
	}
}
