/*
 * A native byte buffer: cbData bytes starting at pbData.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CRYPT_DATA_BLOB
	{
		public int cbData;
		public IntPtr pbData;
	}
}
