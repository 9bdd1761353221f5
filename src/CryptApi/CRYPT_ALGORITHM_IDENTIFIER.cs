/*
 * An algorithm named by its ANSI OID string, together with its encoded parameters, which may be
 * empty.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CRYPT_ALGORITHM_IDENTIFIER
	{
		[MarshalAs(UnmanagedType.LPStr)]
		public string pszObjId;
		public CRYPT_DATA_BLOB Parameters;
	}
}
