/*
 * Kinds of key for looking up OID information: OID, name, algorithm, signature.
 */
namespace Expand.Net.CryptApi
{
	internal enum OidInfoFlags
	{
		CRYPT_OID_INFO_OID_KEY = 1,
		CRYPT_OID_INFO_NAME_KEY = 2,
		CRYPT_OID_INFO_ALGID_KEY = 3,
		CRYPT_OID_INFO_SIGN_KEY = 4
	}
}
