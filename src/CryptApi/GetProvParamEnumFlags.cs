/*
 * Flags that start or continue an enumeration of provider parameters.
 */
namespace Expand.Net.CryptApi
{
	internal enum GetProvParamEnumFlags
	{
		None = 0,
		CRYPT_FIRST = 0x00000001,
		CRYPT_NEXT = 0x00000002
	}
}
