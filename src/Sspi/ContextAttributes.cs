/*
 * Attribute codes for querying a security context: remote certificate, stream sizes.
 */
namespace Expand.Net.Sspi
{
	internal enum ContextAttributes : long
	{
		SECPKG_ATTR_REMOTE_CERT_CONTEXT = 0x53,
		SECPKG_ATTR_STREAM_SIZES = 4
	}
}
