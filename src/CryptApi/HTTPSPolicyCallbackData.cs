using System.Runtime.InteropServices;
using Expand.Net.Sspi;

namespace Expand.Net.CryptApi
{
	/// <summary>
	/// The native SSL_EXTRA_CERT_CHAIN_POLICY_PARA (HTTPSPolicyCallbackData) of the SSL chain
	/// policy: who is checked, the checks to skip (CertificateVerifyFlags values) and the name the
	/// certificate must carry.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct HTTPSPolicyCallbackData
	{
		public int cbSize;
		public int dwAuthType;
		public int fdwChecks;
		public string pwszServerName;

		public HTTPSPolicyCallbackData(AuthTypes authType, int fdwChecks, string serverName)
		{
			cbSize = Marshal.SizeOf(typeof(HTTPSPolicyCallbackData));
			dwAuthType = (int)authType;
			this.fdwChecks = fdwChecks;
			pwszServerName = serverName;
		}
	}
}
