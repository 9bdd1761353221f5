/*
 * Native callback type returning the signer's certificate for a signer identifier and message
 * store.
 */
using System;

namespace Expand.Net.CryptApi
{
	internal delegate IntPtr PFN_CRYPT_GET_SIGNER_CERTIFICATE(
											IntPtr pvGetArg,
											int dwCertEncodingType,
											IntPtr pSignerId,
											IntPtr hMsgCertStore);
}
