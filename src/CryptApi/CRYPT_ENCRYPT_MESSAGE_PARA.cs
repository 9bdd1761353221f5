/*
 * Parameters for CryptEncryptMessage: the encoding type, a provider handle, the content encryption
 * algorithm given by OID, and flags; cbSize holds the struct's marshaled size.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CRYPT_ENCRYPT_MESSAGE_PARA
	{
		public int cbSize;
		public int dwMsgEncodingType;
		public IntPtr hCryptProv;
		public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
		public IntPtr pvEncryptionAuxInfo;
		public int dwFlags;
		public int dwInnerContentType;
	}
}
