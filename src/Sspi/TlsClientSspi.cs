/*
 * Runs the client side of a Schannel TLS handshake through SSPI, passing handshake tokens to and
 * from the caller in one Stream. The caller calls GenContext repeatedly. The first call goes
 * through NewConversation, which gets outbound credentials and writes the opening token into the
 * stream. Later calls go through ContinueConversation, which feeds the received bytes to
 * InitializeSecurityContext and replaces them with any reply token. The returned code tells the
 * caller whether to send the stream, read more data or go on. After success,
 * VerifyServerCertificate checks the server chain against TargetName, and EndSession writes a
 * closing token and releases the context and credentials.
 */
using Expand.Net.CryptApi;
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;

namespace Expand.Net.Sspi
{
	public class TlsClientSspi : TlsSspi
	{
		/// <summary>
		/// Server name passed to InitializeSecurityContext and to the chain policy check; set it
		/// through TargetName before the first GenContext call.
		/// </summary>
		private string targetName;
		/// <summary>
		/// True until the first GenContext call, and set back to true by EndSession, so the next
		/// handshake starts with NewConversation.
		/// </summary>
		private bool newConversation;

		/// <summary>
		/// Returns false without throwing when the chain policy reports an error, and leaves that
		/// error code in statusCode.
		/// </summary>
		bool VerifyServerCertificate()
		{
			// Drops any certificate held from an earlier check, so peerCertificate only ever
			// describes the current context.
			FreePeerCertificate();

			bool valid = true;
			IntPtr serverCert = IntPtr.Zero;
			IntPtr chainContext = IntPtr.Zero;
			try
			{
				// Asks the finished context for the certificate the server presented; this needs a
				// completed handshake, so it is only called once GenContext sees OK or
				// EncodeNeeded.
				statusCode = QueryContextAttributes(ref ctxtHandle, (int)ContextAttributes.SECPKG_ATTR_REMOTE_CERT_CONTEXT, ref serverCert);
				SspiError.CheckSspiError(statusCode);

				peerCertificate = new Certificate(serverCert);

				CERT_CHAIN_PARA CertChainPara = new CERT_CHAIN_PARA();
				CertChainPara.cbSize = Marshal.SizeOf(typeof(CERT_CHAIN_PARA));

				// Builds the chain from the server certificate, using that certificate's own store
				// to find intermediate certificates.
				SspiError.SetSspiErrorIf(!CryptWin32.CertGetCertificateChain(0, peerCertificate.ContextPtr,
					0, peerCertificate.Context.hCertStore, ref CertChainPara, 0, 0, ref chainContext),
					SspiReturnCode.CertChainFailed);

				// Validate the certificate name. Note that this is the make or break step in determining server authenticity.
				HTTPSPolicyCallbackData data = new HTTPSPolicyCallbackData(AuthTypes.AUTHTYPE_SERVER, (int)CertificateFlags, TargetName);
				CERT_CHAIN_POLICY_PARA CertChainPolicyPara = new CERT_CHAIN_POLICY_PARA(0, data);
				CERT_CHAIN_POLICY_STATUS PolicyStatus = new CERT_CHAIN_POLICY_STATUS();

				try
				{
					PolicyStatus.cbSize = Marshal.SizeOf(typeof(CERT_CHAIN_POLICY_STATUS));

					SspiError.SetSspiErrorIf(!CryptWin32.CertVerifyCertificateChainPolicy(4,
						chainContext, ref CertChainPolicyPara, ref PolicyStatus), CryptWin32.GetLastError());

					// A zero return from the API only means the check ran; the policy verdict
					// itself is in dwError.
					if (PolicyStatus.dwError != 0)
					{
						statusCode = PolicyStatus.dwError;
						valid = false;
					}
				}
				finally
				{
					CertChainPolicyPara.DisposeMembers();
				}
			}
			finally
			{
				// Both native handles are freed here on every path, including when an earlier step
				// throws, after peerCertificate has been built from serverCert.
				if (chainContext != IntPtr.Zero)
					CryptWin32.CertFreeCertificateChain(chainContext);
				if (serverCert != IntPtr.Zero)
					CryptWin32.CertFreeCertificateContext(serverCert);
			}

			return valid;
		}

		/// <summary>
		/// Runs InitializeSecurityContext rounds until there is a token to send, more input is
		/// needed, credentials can't be supplied, or the handshake succeeds. It returns Error only
		/// if the loop is never entered, which GenContext prevents by setting statusCode to
		/// TokenContinueNeeded first.
		/// </summary>
		SspiReturnCode ContinueConversation(ref SChannelCred secData, Stream buffer, 
			CertificateList certificates, bool allowEmptyCred)
		{
			bool needMoreData = false;
			SspiReturnCode result = SspiReturnCode.Error;

			// Set instructions for the newly created context.
			ClientContextReq contextFlags =
				ClientContextReq.ISC_REQ_REPLAY_DETECT | ClientContextReq.ISC_REQ_SEQUENCE_DETECT |
				ClientContextReq.ISC_REQ_CONFIDENTIALITY | ClientContextReq.ISC_REQ_ALLOCATE_MEMORY |
				ClientContextReq.ISC_REQ_EXTENDED_ERROR | ClientContextReq.ISC_REQ_STREAM;

			while (statusCode == (int)SspiReturnCode.TokenContinueNeeded || statusCode == (int)SspiReturnCode.IncompleteMsg ||
				statusCode == (int)SspiReturnCode.CredentialNeeded)
			{
				// needMoreData lets one round try with an empty or incomplete input, then stops
				// with AuthMoreDataNeeded the second time, so the loop can't spin without new
				// bytes.
				if (buffer.Length == 0 || statusCode == (int)SspiReturnCode.IncompleteMsg)
				{
					if (needMoreData)
					{
						result = SspiReturnCode.AuthMoreDataNeeded;
						break;
					}
					needMoreData = true;
				}

				// prepare the output buffer.
				SecBuffer[] outSecBuffers = new SecBuffer[2];
				outSecBuffers[0] = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, null);
				outSecBuffers[1] = new SecBuffer((int)SecBufferType.SECBUFFER_EMPTY, null);

				SecBufferDesc outSecBufferDesc = new SecBufferDesc(0, outSecBuffers);
				try
				{
					// prepare the input buffer
					byte[] buf = null;
					// Only the bytes from the current Position to the end are passed in.
					int bytes = (int)(buffer.Length - buffer.Position);
					if (bytes > 0)
					{
						buf = new byte[bytes];
						buffer.Read(buf, 0, bytes);
						// Rewinds after the copy so the stream still holds the unconsumed input if
						// this round needs more data.
						buffer.Position -= bytes;
					}

					SecBuffer[] inSecBuffers = new SecBuffer[2];
					inSecBuffers[0] = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, buf);
					inSecBuffers[1] = new SecBuffer((int)SecBufferType.SECBUFFER_EMPTY, null);

					SecBufferDesc inSecBufferDesc = new SecBufferDesc(0, inSecBuffers);
					try
					{
						int outContextAttribute = 0;
						long outLifetime = 0;

						// The same ctxtHandle is passed as both the existing and the output
						// context, so each round updates it in place.
						statusCode = InitializeSecurityContext(ref credHandle, ref ctxtHandle, targetName, (int)contextFlags, 
							0, 0, ref inSecBufferDesc, 0, ref ctxtHandle,
							ref outSecBufferDesc, ref outContextAttribute, ref outLifetime);
            
						// Error codes are also let through here when the extended-error attribute
						// is set, because Schannel can then return an alert token that still has
						// to be sent to the server.
						if (statusCode == (int)SspiReturnCode.Success || statusCode == (int)SspiReturnCode.TokenContinueNeeded ||
							(statusCode < 0 && (outContextAttribute & (int)ClientContextRet.ISC_RET_EXTENDED_ERROR) != 0))
						{
							outSecBuffers[0] = new SecBuffer(outSecBufferDesc.pBuffers, 0);
							outSecBuffers[1] = new SecBuffer(outSecBufferDesc.pBuffers, SecBuffer.Size);

							if (outSecBuffers[0].Buffer != null)
							{
								// The received input is replaced by the outgoing token, and the
								// method returns so the caller can send it.
								buffer.SetLength(0);
								buffer.Write(outSecBuffers[0].Buffer, 0, outSecBuffers[0].Buffer.Length);
								buffer.Position = 0;

								FreeContextBuffer(outSecBuffers[0].pBuffer);
								outSecBuffers[0].pBuffer = IntPtr.Zero;

								result = SspiReturnCode.AuthContinueNeeded;
								break;
							}
						}

						if (statusCode == (int)SspiReturnCode.IncompleteMsg)
						{
							result = SspiReturnCode.AuthMoreDataNeeded;
							break;
						}

						inSecBuffers[0] = new SecBuffer(inSecBufferDesc.pBuffers, 0);
						inSecBuffers[1] = new SecBuffer(inSecBufferDesc.pBuffers, SecBuffer.Size);

						// Success ends the loop; leftover input is reported with EncodeNeeded
						// instead of being dropped.
						if (statusCode == (int)SspiReturnCode.Success)
						{
							result = SspiReturnCode.OK;
							if (inSecBuffers[1].BufferType == (int)SecBufferType.SECBUFFER_EXTRA)
							{
								// Points the stream at the unconsumed tail; for example, with 100
								// bytes and 20 extra, Position becomes 80.
								buffer.Position = buffer.Length - inSecBuffers[1].cBuffer;
								result = SspiReturnCode.EncodeNeeded;
							}

							break;
						}
						else if (statusCode == (int)SspiReturnCode.CredentialNeeded)
						{							
							// The server asked for a client certificate; if credentials can be
							// built, needMoreData is cleared and the same input is retried.
							if (!GenCredentials(certificates, allowEmptyCred, ref secData, 
								CredentialUseFlags.SECPKG_CRED_OUTBOUND))
							{
								result = SspiReturnCode.CredentialNeeded;
							}
							needMoreData = false;
							statusCode = (int)SspiReturnCode.CredentialNeeded;
							if (result == SspiReturnCode.CredentialNeeded) break;
							else continue;
						}
						else
						{
							// Check for fatal error.
							SspiError.CheckSspiError(statusCode);

							// After a non-fatal continue, extra bytes are kept by moving Position
							// to them; otherwise the stream is emptied so the next round waits for
							// new data.
							if (inSecBuffers[1].BufferType == (int)SecBufferType.SECBUFFER_EXTRA)
							{
								buffer.Position = buffer.Length - inSecBuffers[1].cBuffer;
							}
							else
							{
								buffer.SetLength(0);
							}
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
				}
			}

			return result;
		}

		/// <summary>
		/// Starts a handshake with no input. It writes the first client token into the stream and
		/// returns AuthContinueNeeded so the caller sends it.
		/// </summary>
		SspiReturnCode NewConversation(ref SChannelCred secData, Stream buffer)
		{
			// Set instructions for the newly created context.
			ClientContextReq contextFlags =
				ClientContextReq.ISC_REQ_REPLAY_DETECT | ClientContextReq.ISC_REQ_SEQUENCE_DETECT |
				ClientContextReq.ISC_REQ_CONFIDENTIALITY | ClientContextReq.ISC_REQ_ALLOCATE_MEMORY |
				ClientContextReq.ISC_REQ_EXTENDED_ERROR | ClientContextReq.ISC_REQ_STREAM;

			// Delete old credentials if any from previous calls to InitializeSecurityContext.
			DeleteCredentials();

			// Create Client Credentials.
			long outTimeStamp = 0;
			// Acquires outbound credentials from secData for the package given by GetPackageName;
			// a failure is reported as AcqCredFailed.
			statusCode = AcquireCredentialsHandle(null, GetPackageName(), (int)CredentialUseFlags.SECPKG_CRED_OUTBOUND,
                                                  0, ref secData, 0, 0, ref credHandle, ref outTimeStamp);
			SspiError.SetSspiErrorIf(statusCode, SspiReturnCode.AcqCredFailed);

			// Prepare the output buffer.
			SecBuffer outSecBuffer = new SecBuffer((int)SecBufferType.SECBUFFER_TOKEN, null);
			SecBufferDesc outSecBufferDesc = new SecBufferDesc(0, outSecBuffer);

			try
			{
				int outContextAttribute = 0;

				// A zero context and a zero input buffer mark this as the first
				// InitializeSecurityContext call, which creates ctxtHandle.
				statusCode = InitializeSecurityContext(ref credHandle, IntPtr.Zero, TargetName, (int)contextFlags, 
					0, 0, IntPtr.Zero, 0, ref ctxtHandle, ref outSecBufferDesc,
					ref outContextAttribute, ref outTimeStamp);

				// Check for fatal error.
				SspiError.CheckSspiError(statusCode);

				// Copy the client buffer to local buffer. This is required by the streaming model as opposed
				// to the message model. In the streaming model, buffer needs to be in order.
				outSecBuffer = new SecBuffer(outSecBufferDesc.pBuffers);

				// With no output token the stream is left as it was.
				if (outSecBuffer.Buffer != null)
				{
					buffer.SetLength(0);
					buffer.Write(outSecBuffer.Buffer, 0, outSecBuffer.Buffer.Length);
					buffer.Position = 0;
				}
			}
			finally
			{
				outSecBufferDesc.DisposeMembers();

				if (outSecBuffer.pBuffer != IntPtr.Zero)
					FreeContextBuffer(outSecBuffer.pBuffer);
			}

			return SspiReturnCode.AuthContinueNeeded;
		}

		public TlsClientSspi()
			: base()
		{
			// The default target name is the current tick count in invariant form, used until
			// TargetName is assigned.
			targetName = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
			newConversation = true;
			certified = false;
		}

		/// <summary>
		/// Shuts down the session. It writes any closing token into the stream and returns
		/// CompleteNeeded, so the caller sends it.
		/// </summary>
		public override SspiReturnCode EndSession(Stream buffer)
		{
			SspiReturnCode result = SspiReturnCode.OK;
			// The flags are reset before any call that can fail, so even a failed shutdown leaves
			// the next GenContext starting a new handshake.
			newConversation = true;
			certified = false;

			ClientContextReq contextFlags = ClientContextReq.ISC_REQ_REPLAY_DETECT
				| ClientContextReq.ISC_REQ_SEQUENCE_DETECT
				| ClientContextReq.ISC_REQ_CONFIDENTIALITY
				| ClientContextReq.ISC_REQ_ALLOCATE_MEMORY
				| ClientContextReq.ISC_REQ_EXTENDED_ERROR
				| ClientContextReq.ISC_REQ_STREAM;

			// Applies the fixed four-byte control token to the context, so the following
			// InitializeSecurityContext call produces the shutdown token instead of a handshake
			// token.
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

				statusCode = InitializeSecurityContext(ref credHandle, ref ctxtHandle, IntPtr.Zero, (int)contextFlags,
					0, 0, IntPtr.Zero, 0, ref ctxtHandle, ref outSecBufferDesc,
					ref tokenAttributes, ref tokenTimestamp);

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
				// The context and credentials are deleted in finally, so they are released even if
				// the token calls throw.
				DeleteContext();
				DeleteCredentials();
			}

			return result;
		}

		/// <summary>
		/// Runs one handshake step. The credential structure is rebuilt on every call, and
		/// certificates and allowEmptyCred are used only when the server asks for a client
		/// certificate.
		/// </summary>
		public override SspiReturnCode GenContext(Stream buffer, CertificateList certificates, bool allowEmptyCred)
		{
			SspiReturnCode result = SspiReturnCode.OK;

			SChannelCred cred = new SChannelCred(SChannelCred.SCHANNEL_CRED_VERSION);
			try
			{
				// Manual validation makes Schannel skip its own server-certificate check, which
				// VerifyServerCertificate does instead; default client credentials are not picked
				// automatically.
				cred.dwFlags = (int)(SChannelCredFlags.SCH_CRED_MANUAL_CRED_VALIDATION |
					SChannelCredFlags.SCH_CRED_NO_DEFAULT_CREDS);

				// Protocols are enabled only from the client bits of TlsFlags; with none of these
				// bits set, the mask stays zero.
				cred.grbitEnabledProtocols = 0;

				if ((TlsFlags & TlsFlags.SSL3_CLIENT) > 0)
					cred.grbitEnabledProtocols |= (int)SChannelProtocols.SP_PROT_SSL3_CLIENT;
				if ((TlsFlags & TlsFlags.TLS1_CLIENT) > 0)
					cred.grbitEnabledProtocols |= (int)SChannelProtocols.SP_PROT_TLS1_CLIENT;
				if ((TlsFlags & TlsFlags.TLS1_1_CLIENT) > 0)
					cred.grbitEnabledProtocols |= (int)SChannelProtocols.SP_PROT_TLS1_1_CLIENT;

				// gen new credentials if we don't have client cert
				if (statusCode == (int)SspiReturnCode.CredentialNeeded && 
					!GenCredentials(certificates, allowEmptyCred, ref cred, 
					CredentialUseFlags.SECPKG_CRED_OUTBOUND))
					return SspiReturnCode.CredentialNeeded;

                // Set after the CredentialNeeded check above has used the previous status, so
                // ContinueConversation's loop is entered.
                statusCode = (int)SspiReturnCode.TokenContinueNeeded;// default value, avoid CredentialNeeded value

				// The flag is cleared before the call, so an exception in NewConversation does not
				// repeat it on the next call.
				if (newConversation)
				{
					newConversation = false;
					result = NewConversation(ref cred, buffer);
				}
				else
				{
					result = ContinueConversation(ref cred, buffer, certificates, allowEmptyCred);
				}

				// verify the server certificate once the handshake is done
				if (!certified && (result == SspiReturnCode.OK || 
					result == SspiReturnCode.EncodeNeeded))
				{
					// Runs only after a successful handshake step and only while not yet
					// certified; a false result leaves certified false, so the next successful
					// step checks again.
					certified = VerifyServerCertificate();
				}
			}
			finally
			{
				cred.DisposeMembers();
			}

			return result;
		}

		public string TargetName
		{
			get { return targetName; }
			set { targetName = value; }
		}
	}
}
