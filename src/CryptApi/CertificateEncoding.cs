/*
 * Encoding type flags. The X509 and CRYPT values share bits, and the PKCS_7 values are ORed with
 * them.
 */
namespace Expand.Net.CryptApi
{
	internal enum CertificateEncoding
	{
		CRYPT_ASN_ENCODING = 0x00000001,
		CRYPT_NDR_ENCODING = 0x00000002,
		PKCS_7_ASN_ENCODING = 0x00010000,
		PKCS_7_NDR_ENCODING = 0x00020000,
		X509_ASN_ENCODING = 0x00000001,
		X509_NDR_ENCODING = 0x00000002
	}
}
