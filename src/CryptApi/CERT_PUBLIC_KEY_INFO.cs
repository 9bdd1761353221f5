/*
 * The subject's public key inside CERT_INFO: its algorithm, and the key itself as a bit string.
 */
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_PUBLIC_KEY_INFO
	{
		public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
		public CRYPT_BIT_BLOB PublicKey;
	}
}
