/*
 * One name attribute: its OID as an ANSI string, the value's type code, and the value's bytes.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_RDN_ATTR
	{
		[MarshalAs(UnmanagedType.LPStr)]
		public string pszObjId;
		public int dwValueType;
		public CRYPT_DATA_BLOB Value;
	}
}
