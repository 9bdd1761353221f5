/*
 * Parameters for CryptDecryptMessage: the encoding, and cCertStore store handles at rghCertStore
 * that are searched for the recipient certificate.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct CRYPT_DECRYPT_MESSAGE_PARA
	{
		public int cbSize;
		public int dwMsgAndCertEncodingType;
		public int cCertStore;
		public IntPtr rghCertStore;
	}
}
