/*
 * A decoded alternative name: cAltEntry CERT_ALT_NAME_ENTRY items, in native memory at rgAltEntry.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_ALT_NAME_INFO
	{
		public int cAltEntry;
		public IntPtr rgAltEntry;
	}
}
