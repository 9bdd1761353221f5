namespace Expand.Net.CryptApi
{
	/// <summary>
	/// CryptoAPI error codes as CryptWin32.GetLastError returns them. The exception thrown for
	/// CryptoAPI failures is Expand.Net.CryptError.
	/// </summary>
	internal sealed class CryptError
	{
		private CryptError()
		{
		}

		public const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);
	}
}
