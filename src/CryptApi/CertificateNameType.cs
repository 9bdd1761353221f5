/*
 * dwStrType values for CertNameToStrW, giving simple, OID-keyed or X.500 style name strings.
 */
namespace Expand.Net.CryptApi
{
	internal enum CertificateNameType
	{
		CERT_SIMPLE_NAME_STR = 1,
		CERT_OID_NAME_STR = 2,
		CERT_X500_NAME_STR = 3
	}
}
