using System;
using System.IO;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The server side of the NTLM exchange. Each GenChallenge call takes the client's token from
	/// the stream and leaves the server's answer in it; it returns true once the client is
	/// authenticated, after which ImpersonateUser runs the thread as that user until RevertUser.
	/// </summary>
	public class NtAuthServerSspi : NtAuthSspi
	{
		private const int contextFlags = (int)(ServerContextReq.ASC_REQ_CONNECTION | ServerContextReq.ASC_REQ_ALLOCATE_MEMORY);

		public bool GenChallenge(string package, Stream buffer)
		{
			if (credHandle == 0)
			{
				long expiry = 0;
				statusCode = WinNTSspi.AcquireCredentialsHandleW(null, package, (int)CredentialUseFlags.SECPKG_CRED_INBOUND,
					0, IntPtr.Zero, 0, 0, ref credHandle, ref expiry);
				SspiError.SetSspiErrorIf(statusCode, SspiReturnCode.AcqCredFailed);
			}

			SecBufferDesc outSecBufferDesc = new SecBufferDesc(0, new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, null));
			SecBufferDesc inSecBufferDesc = new SecBufferDesc(0, new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, ReadToken(buffer)));
			try
			{
				int attributes = 0;
				long expiry = 0;
				if (ctxtHandle == 0)
					statusCode = WinNTSspi.AcceptSecurityContext(ref credHandle, IntPtr.Zero, ref inSecBufferDesc, contextFlags,
						0, ref ctxtHandle, ref outSecBufferDesc, ref attributes, ref expiry);
				else
					statusCode = WinNTSspi.AcceptSecurityContext(ref credHandle, ref ctxtHandle, ref inSecBufferDesc, contextFlags,
						0, ref ctxtHandle, ref outSecBufferDesc, ref attributes, ref expiry);
				return EndStep(buffer, ref outSecBufferDesc);
			}
			finally
			{
				inSecBufferDesc.DisposeMembers();
				outSecBufferDesc.DisposeMembers();
			}
		}

		public void ImpersonateUser()
		{
			SspiError.SetSspiErrorIf(WinNTSspi.ImpersonateSecurityContext(ref ctxtHandle), SspiReturnCode.Error);
		}

		public void RevertUser()
		{
			SspiError.SetSspiErrorIf(WinNTSspi.RevertSecurityContext(ref ctxtHandle), SspiReturnCode.Error);
		}
	}
}
