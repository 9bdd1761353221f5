/*
 * Parameter codes for reading a key's algorithm identifier and length.
 */
namespace Expand.Net.CryptApi
{
	internal enum GetKeyParamFlags
	{
		KP_ALGID = 7,
		KP_KEYLEN = 9
	}
}
