using System;

namespace Expand.Net
{
	/// <summary>
	/// Specifies the key usage of the certificate.
	/// </summary>
	[Flags]
	public enum CertificateUsageFlags
	{
		/// <summary>
		/// Names and values mirror the CryptoAPI key usage constants, so they combine as flags.
		/// </summary>
		CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80,

		CERT_NON_REPUDIATION_KEY_USAGE = 0x40,

		CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,

		CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10,

		CERT_KEY_AGREEMENT_KEY_USAGE = 0x8,

		CERT_KEY_CERT_SIGN_KEY_USAGE = 0x4,

		CERT_OFFLINE_CRL_SIGN_KEY_USAGE = 0x2
	}
}
