/*
 * One certificate extension, as CertFindExtension points to: its OID, a critical flag that is
 * nonzero when set, and its encoded value.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_EXTENSION
	{
		[MarshalAs(UnmanagedType.LPStr)]
		public string pszObjId;
		public int fCritical;
		public CRYPT_DATA_BLOB Value;
	}
}
