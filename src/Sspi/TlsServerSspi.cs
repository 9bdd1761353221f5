/*
 * Runs the server side of a Schannel TLS handshake through SSPI, passing tokens with the caller
 * through one Stream. Each GenContext call passes the received bytes to AcceptSecurityContext and
 * replaces them with the reply token. The first call also builds inbound credentials and creates
 * the context. When the handshake finishes, it can fetch the client certificate if one is
 * required. EndSession writes a closing token and releases the context and credentials, after
 * which the next GenContext starts over.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Expand.Net.CryptApi;

namespace Expand.Net.Sspi
{
	public class TlsServerSspi : TlsSspi
	{
		/// <summary>
		/// True until a GenContext call gets past AcceptSecurityContext without an incomplete
		/// message, and set back to true by EndSession.
		/// </summary>
		private bool newConversation;
		/// <summary>
		/// When true, mutual authentication is requested and the client certificate is read into
		/// peerCertificate once the handshake completes.
		/// </summary>
		private bool requireClientCertificate;

		/// <summary>
		/// Reads the certificate the client presented from the completed context. The native
		/// context is freed in finally, after peerCertificate has been built from it.
		/// </summary>
		void GetClientCertificate()
		{
			IntPtr clientCert = IntPtr.Zero;
			try
			{
				statusCode = QueryContextAttributes(ref ctxtHandle, (int)ContextAttributes.SECPKG_ATTR_REMOTE_CERT_CONTEXT, ref clientCert);
				SspiError.CheckSspiError(statusCode);

				peerCertificate = new Certificate(clientCert);
			}
			finally
			{
				if (clientCert != IntPtr.Zero)
					CryptWin32.CertFreeCertificateContext(clientCert);
			}
		}

		public TlsServerSspi()
			: base()
		{
			newConversation = true;
			requireClientCertificate = false;
		}

		/// <summary>
		/// Shuts down the session like the client side, using AcceptSecurityContext for the closing
		/// token. It returns CompleteNeeded when a token has been written to the stream, and
		/// deletes the context and credentials on every path.
		/// </summary>
		public override SspiReturnCode EndSession(Stream buffer)
		{
			SspiReturnCode result = SspiReturnCode.OK;
			// Reset first, so even a failed shutdown makes the next GenContext build credentials
			// and a context from scratch.
			newConversation = true;
			certified = false;

			ServerContextReq contextFlags = ServerContextReq.ASC_REQ_REPLAY_DETECT
				| ServerContextReq.ASC_REQ_SEQUENCE_DETECT
				| ServerContextReq.ASC_REQ_CONFIDENTIALITY
				| ServerContextReq.ASC_REQ_ALLOCATE_MEMORY
				| ServerContextReq.ASC_REQ_EXTENDED_ERROR
				| ServerContextReq.ASC_REQ_STREAM;

			SecBuffer controlBuffer = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, new byte[] { 1, 0, 0, 0 });
			SecBufferDesc controlBufferDesc = new SecBufferDesc(0, controlBuffer);
			try
			{
				statusCode = ApplyControlToken(ref ctxtHandle, ref controlBufferDesc);
				SspiError.CheckSspiError(statusCode);
			}
			finally
			{
				controlBufferDesc.DisposeMembers();
			}

			SecBuffer outSecBuffer = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, null);
			SecBufferDesc outSecBufferDesc = new SecBufferDesc(0, outSecBuffer);

			try
			{
				long tokenTimestamp = 0;
				int tokenAttributes = 0;

				statusCode = AcceptSecurityContext(ref credHandle, ref ctxtHandle, IntPtr.Zero, (int)contextFlags,
					0, IntPtr.Zero, ref outSecBufferDesc, ref tokenAttributes, ref tokenTimestamp);

				result = SspiError.CheckSspiError(statusCode);

				outSecBuffer = new SecBuffer(outSecBufferDesc.pBuffers);
				if (outSecBuffer.Buffer != null)
				{
					buffer.SetLength(0);
					buffer.Write(outSecBuffer.Buffer, 0, outSecBuffer.Buffer.Length);
					buffer.Position = 0;
					result = SspiReturnCode.CompleteNeeded;
				}
			}
			finally
			{
				outSecBufferDesc.DisposeMembers();
				if (outSecBuffer.pBuffer != IntPtr.Zero)
					FreeContextBuffer(outSecBuffer.pBuffer);
				DeleteContext();
				DeleteCredentials();
			}

			return result;
		}

		/// <summary>
		/// Runs one handshake step on the received bytes. It returns AuthContinueNeeded while
		/// tokens still have to be exchanged, AuthMoreDataNeeded for a partial message, and OK once
		/// the handshake is done.
		/// </summary>
		public override SspiReturnCode GenContext(Stream buffer, CertificateList certificates, bool allowEmptyCred)
		{			
			// Prepare Scheannel cred structure. Note that we should use the SCH_CRED_MANUAL_CRED_VALIDATION flag because
			// we want to do validation manually here.
			// Do this only for the first call.
			if (newConversation)
			{
				SChannelCred cred = new SChannelCred(SChannelCred.SCHANNEL_CRED_VERSION);

				try
				{
					// Unlike the client, no manual-validation flag is set; protocols come only
					// from the server bits of TlsFlags.
					cred.dwFlags = 0;
					cred.grbitEnabledProtocols = 0;

					if ((TlsFlags & TlsFlags.SSL3_SERVER) > 0)
						cred.grbitEnabledProtocols |= (int)SChannelProtocols.SP_PROT_SSL3_SERVER;
					if ((TlsFlags & TlsFlags.TLS1_SERVER) > 0)
						cred.grbitEnabledProtocols |= (int)SChannelProtocols.SP_PROT_TLS1_SERVER;
					if ((TlsFlags & TlsFlags.TLS1_1_SERVER) > 0)
						cred.grbitEnabledProtocols |= (int)SChannelProtocols.SP_PROT_TLS1_1_SERVER;

					// If the server credentials can't be built, the step stops here with
					// CredentialNeeded, before any context exists.
					if (!GenCredentials(certificates, allowEmptyCred, ref cred, 
						CredentialUseFlags.SECPKG_CRED_INBOUND))
						return SspiReturnCode.CredentialNeeded;
				}
				finally
				{
					cred.DisposeMembers();
				}
			}

			ServerContextReq contextFlags = ServerContextReq.ASC_REQ_REPLAY_DETECT |
				ServerContextReq.ASC_REQ_SEQUENCE_DETECT |
				ServerContextReq.ASC_REQ_CONFIDENTIALITY |
				ServerContextReq.ASC_REQ_ALLOCATE_MEMORY |
				ServerContextReq.ASC_REQ_EXTENDED_ERROR |
				ServerContextReq.ASC_REQ_STREAM;

			// Set mutual auth flags in case we require client authentication
			if (requireClientCertificate)
			{
				contextFlags |= ServerContextReq.ASC_REQ_MUTUAL_AUTH;
			}

            // Keeps a CredentialNeeded value from an earlier step from affecting this one.
            statusCode = (int)SspiReturnCode.TokenContinueNeeded;// default value, avoid CredentialNeeded value

			// Prepare the output buffer.
			SecBuffer outSecBuffer = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, null);
			SecBufferDesc outSecBufferDesc = new SecBufferDesc(0, outSecBuffer);

			try
			{
				// Prepare the input buffer.
				byte[] buf = null;

				// The whole stream from offset zero is used as input, whatever the current
				// Position.
				if (buffer.Length > 0)
				{
					buf = new byte[buffer.Length];
					buffer.Position = 0;
					buffer.Read(buf, 0, (int)buffer.Length);
				}

				SecBuffer inSecBuffer = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, buf);
				SecBufferDesc inSecBufferDesc = new SecBufferDesc(0, inSecBuffer);

				try
				{
					int tokenAttributes = 0;
					long tokenTimestamp = 0;

					// The first call passes no context, so AcceptSecurityContext creates
					// ctxtHandle; later calls update it in place.
					if (newConversation)
						statusCode = AcceptSecurityContext(ref credHandle, IntPtr.Zero, ref inSecBufferDesc, (int)contextFlags,
										   0, ref ctxtHandle, ref outSecBufferDesc, ref tokenAttributes, ref tokenTimestamp);
					else
						statusCode = AcceptSecurityContext(ref credHandle, ref ctxtHandle, ref inSecBufferDesc, (int)contextFlags,
									   0, ref ctxtHandle, ref outSecBufferDesc, ref tokenAttributes, ref tokenTimestamp);

					// A handshake message split over several reads: the bytes stay in buffer and the
					// rest is awaited.
					if (statusCode == (int)SspiReturnCode.IncompleteMsg)
						return SspiReturnCode.AuthMoreDataNeeded;

					SspiError.CheckSspiError(statusCode);

					// When SSPI asks for completion, CompleteAuthToken finishes the output token
					// before it is copied out.
					if (statusCode == (int)SspiReturnCode.CompleteNeeded ||
						statusCode == (int)SspiReturnCode.CompleteAndContinue)
					{
						statusCode = CompleteAuthToken(ref ctxtHandle, ref outSecBufferDesc);
						SspiError.CheckSspiError(statusCode);
					}

					// The input is discarded here, so on return the stream holds only the outgoing
					// token, or nothing if there is none.
					buffer.SetLength(0);

					// Copy the out client buffer to local buffer. This is required by the streaming model 
					// as opposed to the message model. In the streaming model, buffer needs to be in order.
					outSecBuffer = new SecBuffer(outSecBufferDesc.pBuffers);
					if (outSecBuffer.Buffer != null)
					{
						buffer.Write(outSecBuffer.Buffer, 0, outSecBuffer.Buffer.Length);
						buffer.Position = 0;
					}
				}
				finally
				{
					inSecBufferDesc.DisposeMembers();
				}
			}
			finally
			{
				outSecBufferDesc.DisposeMembers();

				if (outSecBuffer.pBuffer != IntPtr.Zero)
					FreeContextBuffer(outSecBuffer.pBuffer);
			}

			// Reached only after a non-incomplete call. After an incomplete first message, the
			// next call builds credentials again.
			newConversation = false;

			// Both continue codes mean the client still has to answer the token now in the stream.
			if (statusCode == (int)SspiReturnCode.TokenContinueNeeded ||
				statusCode == (int)SspiReturnCode.CompleteAndContinue)
			{
				return SspiReturnCode.AuthContinueNeeded;
			}

			// if this is secure server and we want
			// to verify certificate from client
			if (requireClientCertificate && !certified)
			{
				GetClientCertificate();
			}

			certified = true;

			return SspiReturnCode.OK;
		}

		public bool RequireClientCertificate
		{
			get { return requireClientCertificate; }
			set { requireClientCertificate = value; }
		}
	}
}
