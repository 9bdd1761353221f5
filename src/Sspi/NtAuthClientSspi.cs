using System;
using System.IO;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The client side of the NTLM exchange. The first GenChallenge call, with an empty stream,
	/// leaves the client's first token in it; each later call takes the server's challenge and
	/// leaves the answer. GenChallenge returns true when the exchange is complete; a last token
	/// may then still be in the stream to send.
	/// </summary>
	public class NtAuthClientSspi : NtAuthSspi
	{
		private const int contextFlags = (int)(ClientContextReq.ISC_REQ_CONNECTION | ClientContextReq.ISC_REQ_ALLOCATE_MEMORY);

		private bool InitializeContext(Stream buffer, string target)
		{
			SecBufferDesc outSecBufferDesc = new SecBufferDesc(0, new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, null));
			try
			{
				int attributes = 0;
				long expiry = 0;
				byte[] token = ReadToken(buffer);
				if (token == null)
				{
					statusCode = WinNTSspi.InitializeSecurityContextW(ref credHandle, IntPtr.Zero, target, contextFlags,
						0, 0, IntPtr.Zero, 0, ref ctxtHandle, ref outSecBufferDesc, ref attributes, ref expiry);
				}
				else
				{
					SecBufferDesc inSecBufferDesc = new SecBufferDesc(0, new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, token));
					try
					{
						statusCode = WinNTSspi.InitializeSecurityContextW(ref credHandle, ref ctxtHandle, target, contextFlags,
							0, 0, ref inSecBufferDesc, 0, ref ctxtHandle, ref outSecBufferDesc, ref attributes, ref expiry);
					}
					finally
					{
						inSecBufferDesc.DisposeMembers();
					}
				}
				return EndStep(buffer, ref outSecBufferDesc);
			}
			finally
			{
				outSecBufferDesc.DisposeMembers();
			}
		}

		/// <summary>
		/// Logs on with the credentials of the current Windows user.
		/// </summary>
		public bool GenChallenge(string package, Stream buffer, string target)
		{
			if (credHandle == 0)
			{
				long expiry = 0;
				statusCode = WinNTSspi.AcquireCredentialsHandleW(null, package, (int)CredentialUseFlags.SECPKG_CRED_OUTBOUND,
					0, IntPtr.Zero, 0, 0, ref credHandle, ref expiry);
				SspiError.SetSspiErrorIf(statusCode, SspiReturnCode.AcqCredFailed);
			}
			return InitializeContext(buffer, target);
		}

		/// <summary>
		/// Logs on with the credentials given in identity.
		/// </summary>
		public bool GenChallenge(string package, Stream buffer, string target, AuthIdentity identity)
		{
			if (credHandle == 0)
			{
				long expiry = 0;
				statusCode = WinNTSspi.AcquireCredentialsHandleW(null, package, (int)CredentialUseFlags.SECPKG_CRED_OUTBOUND,
					0, ref identity, 0, 0, ref credHandle, ref expiry);
				SspiError.SetSspiErrorIf(statusCode, SspiReturnCode.AcqCredFailed);
			}
			return InitializeContext(buffer, target);
		}
	}
}
