/*
 * Matches the record CryptFindOIDInfo points to: an OID as an ANSI string, its Unicode display
 * name, its group, and a value such as an algorithm id.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	struct CRYPT_OID_INFO
	{
		public int cbSize;
		[MarshalAs(UnmanagedType.LPStr)] 
		public string pszOID;
		[MarshalAs(UnmanagedType.LPWStr)] 
		public string pwszName;
		public int dwGroupId;
		public int dwValue;
		public CRYPT_DATA_BLOB ExtraInfo;
	}
}
