/*
 * Provider parameter code that enumerates a cryptographic provider's key containers.
 */
namespace Expand.Net.CryptApi
{
	internal enum GetProvParamFlags
	{
		PP_ENUMCONTAINERS = 0x00000002
	}
}
