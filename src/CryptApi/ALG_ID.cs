/*
 * Key specs passed to CryptGetUserKey: the container's key-exchange key or its signature key.
 */
namespace Expand.Net.CryptApi
{
	internal enum ALG_ID
	{
		NONE = 0,
		AT_KEYEXCHANGE = 0x00000001,
		AT_SIGNATURE = 0x00000002
	}
}
