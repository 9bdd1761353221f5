/*
 * Buffer attribute flags; only SECURITY_NULL, value zero, is defined here.
 */
namespace Expand.Net.Sspi
{
	internal enum BufferAttributeFlags
	{
		SECURITY_NULL = 0
	}
}
