/*
 * Client and server authentication types, stored as 64-bit enum values.
 */
namespace Expand.Net.Sspi
{
	internal enum AuthTypes : long
	{
		AUTHTYPE_CLIENT = 1,
		AUTHTYPE_SERVER = 2
	}
}
