namespace Expand.Net.CryptApi
{
	/// <summary>
	/// Certificate property identifiers, name flags and certificate store constants of crypt32.
	/// </summary>
	internal sealed class X509
	{
		private X509()
		{
		}

		public const int CERT_KEY_PROV_INFO_PROP_ID = 2;
		public const int CERT_FRIENDLY_NAME_PROP_ID = 11;
		public const int CERT_NAME_ISSUER_FLAG = 1;
		public const int CERT_STORE_PROV_MEMORY = 2;
		public const int CERT_STORE_PROV_SYSTEM = 10;
		public const int CERT_STORE_ADD_USE_EXISTING = 2;
	}
}
