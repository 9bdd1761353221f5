using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	/// <summary>
	/// The native CERT_INFO. NotBefore and NotAfter are FILETIMEs read as long; both fall on an
	/// 8-byte boundary in 32-bit and 64-bit processes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_INFO
	{
		public int dwVersion;
		public CRYPT_DATA_BLOB SerialNumber;
		public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
		public CRYPT_DATA_BLOB Issuer;
		public long NotBefore;
		public long NotAfter;
		public CRYPT_DATA_BLOB Subject;
		public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
		public CRYPT_BIT_BLOB IssuerUniqueId;
		public CRYPT_BIT_BLOB SubjectUniqueId;
		public int cExtension;
		public IntPtr rgExtension;
	}
}
