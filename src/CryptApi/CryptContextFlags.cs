/*
 * dwFlags for CryptAcquireContext, combined by OR; CRYPT_VERIFYCONTEXT asks for a context without
 * a key container.
 */
namespace Expand.Net.CryptApi
{
	internal enum CryptContextFlags
	{
		CRYPT_VERIFYCONTEXT = unchecked((int)0xF0000000),
		CRYPT_NEWKEYSET = 0x00000008,
		CRYPT_DELETEKEYSET = 0x00000010,
		CRYPT_MACHINE_KEYSET = 0x00000020,
		CRYPT_SILENT = 0x00000040
	}
}
