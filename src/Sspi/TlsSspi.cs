using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	#region TlsSspi
	/// <summary>
	/// Provides a for you to communicate with a TLS or SSL
	/// security provider. The provider will perform all the necessary handshaking
	/// and ecryption/decryption for you.
	/// </summary>
	/// <example>
	/// This reference code connects to the https server of https://verisign.com through port 443,
	/// and prints the received response:
	///	<code>
	///	using System;
	///	using System.Runtime.InteropServices;
	///	using System.Text;
	///	using Expand.Net;
	///	
	///	class SslTcp
	///	{
	///		static void Main()
	///		{
	///			SslStream sstrm = new SslStream("verisign.com", 443);
	///			sstrm.Authenticate(null, false, SecurityProviderName.Unified,
	///				(TlsFlags.UseTLS|TlsFlags.VerifyCertificate),
	///				SecSchannel.SP_PROT_TLS1, TlsAuthType.Client);
	///
	///			if(sstrm.Connected)
	///			{
	///				SspiReturnCode res = SspiReturnCode.OK;
	///				byte[] outdata = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: verisign.com\r\n\r\n");
	///				int ret = sstrm.Send(outdata);
	///				Console.WriteLine(new string(Encoding.ASCII.GetChars(outdata)));
	///				byte[] data = new byte[0];
	///				while(res != SspiReturnCode.ClosingNeeded && sstrm.Receive(ref data) != SspiReturnCode.ClosingNeeded)
	///					Console.WriteLine(new string(Encoding.ASCII.GetChars(data)));
	///
	///			}
	///			sstrm.Close();
	///		}
	///	}
	///</code>
	/// </example>
	public abstract class TlsSspi : ISspiInterface, IDisposable
	{

		#region Private

		/// <summary>
		/// The order sets preference: GetPackageNo picks the earliest entry the system offers.
		/// </summary>
		private string[] PACKAGE_NAMES = {"Microsoft Unified Security Protocol Provider",
											 "Microsoft SSL 3.0",
											 "NTLM",
											 "Negotiate"};

		private CertificateVerifyFlags certificateFlags;

		private TlsFlags tlsFlags;

		private int packageNo;

		private SecPkgContext_StreamSizes streamSizes;

		#endregion

		#region Protected

		/// <summary>
		/// A certificate sent by the peer server.
		/// </summary>
		internal Certificate peerCertificate;

		/// <summary>
		/// Indicates whether the connection is authenticated by third party.
		/// </summary>
		internal bool certified;

		/// <summary>
		/// The return value of last SSPI function call.
		/// </summary>
		internal int statusCode;

		/// <summary>
		/// A credential handle.
		/// </summary>
		internal long credHandle;

		/// <summary>
		/// A context handle.
		/// </summary>
		internal long ctxtHandle;

		/// <summary>
		/// Terminates the handshake if any, and shuts down the connection.
		/// </summary>
		/// <param name="buffer">Holds the outgoing handshake data.</param>
		/// <returns>The last status or error code.</returns>
		public abstract SspiReturnCode EndSession( System.IO.Stream buffer );

		/// <summary>
		/// Starts or continue of the handshake through the SSPI. If all goes well,
		/// at the end of the handshake-chain you will have the connection secured
		/// with the SSPI, and you will be able to EncryptMessage and DecryptMessage.
		/// </summary>
		/// <param name="buffer">A StreamReader containing received data.</param>
		/// <param name="certificates">A CertificateList which contains at least one Certificate.</param>
		/// <param name="allowEmptyCred">Whether or not an empty CertificateList is allowed.</param>
		/// <returns>The last status or error code.</returns>
		public abstract SspiReturnCode GenContext( System.IO.Stream buffer, CertificateList certificates, bool allowEmptyCred );

		#endregion

		#region Public

		/// <summary>
		/// Acquires a handle to preexisting credentials of a security principal.
		/// </summary>
		/// <param name="principal">Name of the principal whose credentials will be used.</param>
		/// <param name="moduleName">Name of the security package.</param>
		/// <param name="usage">Flags for use.</param>
		/// <param name="logonID">Must be zero.</param>
		/// <param name="authdata">Authentication data.</param>
		/// <param name="keyCallback">Must be zero.</param>
		/// <param name="keyArgument">Must be zero.</param>
		/// <param name="handle">A reference to a long variable to hold the returned credential handle.</param>
		/// <param name="timestamp">Must be zero.</param>
		/// <returns>The SSPI return value, which can be < 0 on failures, = 0 on success.</returns>
		public int AcquireCredentialsHandle
			( 
            string principal,
		    string moduleName,
		    int usage,
		    int logonID,
		    ref AuthIdentity authdata,
		    int keyCallback,
		    int keyArgument,
		    ref long handle,
		    ref long timestamp
			)
		{
			// Every wrapper below sends the call to the ANSI entry points on Win9x and to the
			// Unicode ones elsewhere, with the same arguments.
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcquireCredentialsHandleA
					(
					principal,
					moduleName,
					usage,
					logonID,
					ref authdata,
					keyCallback,
					keyArgument,
					ref handle,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcquireCredentialsHandleW
					(
					principal,
					moduleName,
					usage,
					logonID,
					ref authdata,
					keyCallback,
					keyArgument,
					ref handle,
					ref timestamp
					);
			}

		}


		/// <summary>
		/// Acquires a handle to preexisting credentials of a security principal.
		/// </summary>
		/// <param name="principal">Name of the principal whose credentials will be used.</param>
		/// <param name="moduleName">Name of the security package.</param>
		/// <param name="usage">Flags for use.</param>
		/// <param name="logonID">Must be zero.</param>
		/// <param name="authdata">Authentication data.</param>
		/// <param name="keyCallback">Must be zero.</param>
		/// <param name="keyArgument">Must be zero.</param>
		/// <param name="handle">A reference to a long variable to hold the returned credential handle.</param>
		/// <param name="timestamp">Must be zero.</param>
		/// <returns>The SSPI return value, which can be < 0 on failures, = 0 on success.</returns>
		public int AcquireCredentialsHandle
			( 
            string principal,
		    string moduleName,
		    int usage,
		    int logonID,
		    IntPtr authdata,
		    int keyCallback,
		    int keyArgument,
		    ref long handle,
		    ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcquireCredentialsHandleA
					(
					principal,
					moduleName,
					usage,
					logonID,
					authdata,
					keyCallback,
					keyArgument,
					ref handle,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcquireCredentialsHandleW
					(
					principal,
					moduleName,
					usage,
					logonID,
					authdata,
					keyCallback,
					keyArgument,
					ref handle,
					ref timestamp
					);
			}

		}


		/// <summary>
		/// Acquires a handle to preexisting credentials of a security principal.
		/// </summary>
		/// <param name="principal">Name of the principal whose credentials will be used.</param>
		/// <param name="moduleName">Name of the security package.</param>
		/// <param name="usage">Flags for use.</param>
		/// <param name="logonID">Must be zero.</param>
		/// <param name="authdata">Authentication data.</param>
		/// <param name="keyCallback">Must be zero.</param>
		/// <param name="keyArgument">Must be zero.</param>
		/// <param name="handle">A reference to a long variable to hold the returned credential handle.</param>
		/// <param name="timestamp">Must be zero.</param>
		/// <returns>The SSPI return value, which can be < 0 on failures, = 0 on success.</returns>
		public int AcquireCredentialsHandle
			( 
            string principal,
		    string moduleName,
		    int usage,
		    int logonID,
            ref SChannelCred authdata,
		    int keyCallback,
		    int keyArgument,
		    ref long handle,
		    ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcquireCredentialsHandleA
					(
					principal,
					moduleName,
					usage,
					logonID,
					ref authdata,
					keyCallback,
					keyArgument,
					ref handle,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcquireCredentialsHandleW
					(
					principal,
					moduleName,
					usage,
					logonID,
					ref authdata,
					keyCallback,
					keyArgument,
					ref handle,
					ref timestamp
					);
			}

		}


		/// <summary>
		/// Decrypts a message sent by the server.
		/// </summary>
		/// <param name="contextHandle">A previously acquired credential handle.</param>
		/// <param name="message">A message containing encrypted data.</param>
		/// <param name="messageSeqNo">Must be 0.</param>
		/// <param name="pfQOP">Must be IntPtr.Zero.</param>
		/// <returns></returns>
		public int DecryptMessage
		(
			ref long contextHandle,
			ref SecBufferDesc message,
			int messageSeqNo,
			IntPtr pfQOP
		)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.DecryptMessage
					(
					ref contextHandle,
					ref message,
					messageSeqNo,
					pfQOP
					);
			}
			else
			{
				return WinNTSspi.DecryptMessage
					(
					ref contextHandle,
					ref message,
					messageSeqNo,
					pfQOP
					);
			}

		}


		/// <summary>
		/// Deletes a credentials handle.
		/// </summary>
		/// <param name="handle">A reference to the handle.</param>
		/// <returns>The return value.</returns>
		public int DeleteSecurityContext
		(
			ref long handle
		)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.DeleteSecurityContext
					(
					ref handle
					);
			}
			else
			{
				return WinNTSspi.DeleteSecurityContext
					(
					ref handle
					);
			}

		}


		/// <summary>
		/// Encrypts a message to be sent to the server.
		/// </summary>
		/// <param name="contextHandle">Specifies the context on which the encryption is based.</param>
		/// <param name="qualityOfProtection">Must be 0.</param>
		/// <param name="input">The message to be encrypted.</param>
		/// <param name="sequenceNumber">Must be 0.</param>
		/// <returns>The return value.</returns>
		public int EncryptMessage
			(
			ref long contextHandle,
			int qualityOfProtection,
			ref SecBufferDesc input,
			int sequenceNumber
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.EncryptMessage
					(
					ref contextHandle,
					qualityOfProtection,
					ref input,
					sequenceNumber
					);
			}
			else
			{
				return WinNTSspi.EncryptMessage
					(
					ref contextHandle,
					qualityOfProtection,
					ref input,
					sequenceNumber
					);
			}

		}

		/// <summary>
		/// Enumerates the available security packages.
		/// </summary>
		/// <param name="pkgnum"></param>
		/// <param name="arrayptr"></param>
		/// <returns></returns>
		public int EnumerateSecurityPackages
		(
			out int pkgnum,
			out IntPtr arrayptr
		)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.EnumerateSecurityPackagesA
					(
					out pkgnum,
					out arrayptr
					);
			}
			else
			{
				return WinNTSspi.EnumerateSecurityPackagesW
					(
					out pkgnum,

					out arrayptr
					);
			}

		}

		/// <summary>
		/// Releases a context buffer returned by EnumerateSecurityPackages.
		/// </summary>
		/// <param name="contextBuffer">The context buffer to be freed.</param>
		/// <returns>The return value.</returns>
		public int FreeContextBuffer
		(
			IntPtr contextBuffer
		)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.FreeContextBuffer
					(
					contextBuffer
					);
			}
			else
			{
				return WinNTSspi.FreeContextBuffer
					(
					contextBuffer
					);
			}

		}
		/// <summary>
		/// Frees a credentials handle.
		/// </summary>
		/// <param name="handle">A reference to the handle.</param>
		/// <returns>The return value.</returns>
		public int FreeCredentialsHandle
			(
			ref long handle
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.FreeCredentialsHandle
					(
					ref handle
					);
			}
			else
			{
				return WinNTSspi.FreeCredentialsHandle
					(
					ref handle
					);
			}

		}

		/// <summary>
		/// Initializes a client-side security context.
		/// </summary>
		/// <param name="credentialHandle">A previously acquired credential handle.</param>
		/// <param name="context">A NULL on the first and a reference to a previously acquired handle on subsequent calls.</param>
		/// <param name="targetName">The DNS name of the server to authenticate.</param>
		/// <param name="requirements">Flags indicating required context attributes.</param>
		/// <param name="reservedI">Must be 0.</param>
		/// <param name="endianness">Must be SECURITY_NETWORK_DREP.</param>
		/// <param name="inputBuffer">A buffer with the data received from the server.</param>
		/// <param name="reservedII">Must be 0.</param>
		/// <param name="newContext">A reference to the new context handle.</param>
		/// <param name="outputBuffer">Buffer pointing to output data.</param>
		/// <param name="attributes">Flags indicating which context attributes have effect.</param>
		/// <param name="timestamp">Must be 0.</param>
		/// <returns></returns>
		public int InitializeSecurityContext
			( 
			ref long credentialHandle,
			ref long context,
			string targetName,
			int requirements,
			int reservedI,
			int endianness,
			ref SecBufferDesc inputBuffer,
			int reservedII,
			ref long newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.InitializeSecurityContextA
					(
					ref credentialHandle,
					ref context,
					targetName,
					requirements,
					reservedI,
					endianness,
					ref inputBuffer,
					reservedII,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.InitializeSecurityContextW
					(
					ref credentialHandle,
					ref context,
					targetName,
					requirements,
					reservedI,
					endianness,
					ref inputBuffer,
					reservedII,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}
		/// <summary>
		/// Initializes a client-side security context.
		/// </summary>
		/// <param name="credentialHandle">A previously acquired credential handle.</param>
		/// <param name="context">A NULL on the first and a reference to a previously acquired handle on subsequent calls.</param>
		/// <param name="targetName">The DNS name of the server to authenticate.</param>
		/// <param name="requirements">Flags indicating required context attributes.</param>
		/// <param name="reservedI">Must be 0.</param>
		/// <param name="endianness">Must be SECURITY_NETWORK_DREP.</param>
		/// <param name="inputBuffer">A buffer with the data received from the server.</param>
		/// <param name="reservedII">Must be 0.</param>
		/// <param name="newContext">A reference to the new context handle.</param>
		/// <param name="outputBuffer">Buffer pointing to output data.</param>
		/// <param name="attributes">Flags indicating which context attributes have effect.</param>
		/// <param name="timestamp">Must be 0.</param>
		/// <returns></returns>
		public int InitializeSecurityContext
			( 
			ref long credentialHandle,
			IntPtr context,
			string targetName,
			int requirements,
			int reservedI,
			int endianness,
			IntPtr inputBuffer,
			int reservedII,
			ref long newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.InitializeSecurityContextA
					(
					ref credentialHandle,
					context,
					targetName,
					requirements,
					reservedI,
					endianness,
					inputBuffer,
					reservedII,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.InitializeSecurityContextW
					(
					ref credentialHandle,
					context,
					targetName,
					requirements,
					reservedI,
					endianness,
					inputBuffer,
					reservedII,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}
		/// <summary>
		/// Initializes a client-side security context.
		/// </summary>
		/// <param name="credentialHandle">A previously acquired credential handle.</param>
		/// <param name="context">A NULL on the first and a reference to a previously acquired handle on subsequent calls.</param>
		/// <param name="targetName">The DNS name of the server to authenticate.</param>
		/// <param name="requirements">Flags indicating required context attributes.</param>
		/// <param name="reservedI">Must be 0.</param>
		/// <param name="endianness">Must be SECURITY_NETWORK_DREP.</param>
		/// <param name="inputBuffer">A buffer with the data received from the server.</param>
		/// <param name="reservedII">Must be 0.</param>
		/// <param name="newContext">A reference to the new context handle.</param>
		/// <param name="outputBuffer">Buffer pointing to output data.</param>
		/// <param name="attributes">Flags indicating which context attributes have effect.</param>
		/// <param name="timestamp">Must be 0.</param>
		/// <returns></returns>
		public int InitializeSecurityContext
			( 
			ref long credentialHandle,
			ref long context,
			IntPtr targetName,
			int requirements,
			int reservedI,
			int endianness,
			IntPtr inputBuffer,
			int reservedII,
			ref long newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.InitializeSecurityContextA
					(
					ref credentialHandle,
					ref context,
					targetName,
					requirements,
					reservedI,
					endianness,
					inputBuffer,
					reservedII,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.InitializeSecurityContextW
					(
					ref credentialHandle,
					ref context,
					targetName,
					requirements,
					reservedI,
					endianness,
					inputBuffer,
					reservedII,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}
		/// <summary>
		/// Queries the attributes of a given security context. This method can be used to determine
		/// information about the connection such as the stream sizes.
		/// </summary>
		/// <param name="ContextHandle">A previously acquired context handle.</param>
		/// <param name="ulAttribute">Attribute to be queried.</param>
		/// <param name="name">Variable to receive the result.</param>
		/// <returns>The return value.</returns>
		public int QueryContextAttributes
			(
			ref long ContextHandle, 
			int ulAttribute, 
			ref IntPtr name
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.QueryContextAttributes
					(
					ref ContextHandle, 
					ulAttribute, 
					ref name
					);
			}
			else
			{
				return WinNTSspi.QueryContextAttributes
					(
					ref ContextHandle, 
					ulAttribute, 
					ref name
					);
			}

		}

		/// <summary>
		/// Queries the attributes of a given security context. This method can be used to determine
		/// information about the connection such as the stream sizes.
		/// </summary>
		/// <param name="ContextHandle">A previously acquired context handle.</param>
		/// <param name="ulAttribute">Attribute to be queried.</param>
		/// <param name="name">Variable to receive the result.</param>
		/// <returns>The return value.</returns>
		public int QueryContextAttributes
			(
			ref long ContextHandle, 
			int ulAttribute, 
			ref SecPkgContext_StreamSizes name
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.QueryContextAttributes
					(
					ref ContextHandle, 
					ulAttribute, 
					ref name
					);
			}
			else
			{
				return WinNTSspi.QueryContextAttributes
					(
					ref ContextHandle, 
					ulAttribute, 
					ref name
					);
			}

		}

		/// <summary>
		/// Retrieves the credentials associated with a context. This mwthod can be used to retrieve
		/// the Certificate of the client and the server. The certificates must be free by using the
		/// CertFreeCertificateContext function.
		/// </summary>
		/// <example>
		/// Retrieving an existing client certificate:
		///<code>
		/// // Our user defined queryHandle structure:
		///	[ StructLayout( LayoutKind.Sequential )]
		///	public struct CredHandle
		///	{
		///		public long lower;
		///		public long upper;
		///	}
		///	
		///	CredHandle queryHandle = new CredHandle();
		///	
		///	// Query the stored credentials:
		///	tlsSspi.QueryCredentialAttributes
		///		(
		///		ref tlsSspi.credHandle, 
		///		( int ) SecPkgCredAttr.SECPKG_CRED_ATTR_NAMES, 
		///		ref queryHandle 
		///		);
		///		
		///	// Retrieve a pointer to the certificate:
		///	IntPtr certPtr;
		///	tlsSspi.QueryContextAttributes
		///		(
		///		ref tlsSspi.ctxtHandle, 
		///		( int ) GetSecurityContextConstants.SECPKG_ATTR_LOCAL_CERT_CONTEXT,
		///		out certPtr
		///		);
		///	
		///	// Create a .NET framework compatible certificate:
		///	this.peerCertificate = new Certificate( certPtr );
		///		
		///	// When done with the certificate, free it:
		///	tlsSspi.FreeContextBuffer( certPtr );
		///</code>
		/// </example>
		/// <param name="phContext">A previously acquired context handle.</param>
		/// <param name="attribute">Attribute to be queried.</param>
		/// <param name="buffer">Variable to receive the result.</param>
		/// <returns>The return value.</returns>
		public int QueryCredentialAttributes
			(
			ref long phContext,
			int attribute,
			IntPtr buffer
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.QueryCredentialAttributes
					(
					ref phContext,
					attribute,
					buffer
					);
			}
			else
			{
				return WinNTSspi.QueryCredentialAttributes
					(
					ref phContext,
					attribute,
					buffer
					);
			}

		}
		
		/// <summary>
		/// Seals a message to be sent to the server. This method has exactly the same functionality
		/// as EncryptMessage.
		/// </summary>
		/// <param name="contextHandle">Specifies the context on which the encryption is based.</param>
		/// <param name="qualityOfProtection">Must be 0.</param>
		/// <param name="input">The message to be encrypted.</param>
		/// <param name="sequenceNumber">Must be 0.</param>
		/// <returns>The return value.</returns>
		public int SealMessage
			(
			ref long contextHandle,
			int qualityOfProtection,
			ref SecBufferDesc input,
			int sequenceNumber
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.SealMessage
					(
					ref contextHandle,
					qualityOfProtection,
					ref input,
					sequenceNumber
					);
			}
			else
			{
				return WinNTSspi.SealMessage
					(
					ref contextHandle,
					qualityOfProtection,
					ref input,
					sequenceNumber
					);
			}

		}
		/// <summary>
		/// Decrypts a message sent by the server. This method has the same functionality
		/// as DecryptMessage.
		/// </summary>
		/// <param name="contextHandle">A previously acquired credential handle.</param>
		/// <param name="message">A message containing encrypted data.</param>
		/// <param name="messageSeqNo">Must be 0.</param>
		/// <param name="pfQOP">Must be IntPtr.Zero.</param>
		/// <returns></returns>
		public int UnsealMessage
			(
			ref long contextHandle,
			ref SecBufferDesc message,
			int messageSeqNo,
			IntPtr pfQOP
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.UnsealMessage
					(
					ref contextHandle,
					ref message,
					messageSeqNo,
					pfQOP
					);
			}
			else
			{
				return WinNTSspi.UnsealMessage
					(
					ref contextHandle,
					ref message,
					messageSeqNo,
					pfQOP
					);
			}

		}

		/// <summary>
		/// Server side version of InitializeSecurityContext.
		/// </summary>
		/// <param name="credentialHandle"></param>
		/// <param name="context"></param>
		/// <param name="inputBuffer"></param>
		/// <param name="requirements"></param>
		/// <param name="targetDataRep"></param>
		/// <param name="newContext"></param>
		/// <param name="outputBuffer"></param>
		/// <param name="attributes"></param>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public int AcceptSecurityContext
			( 
			ref long credentialHandle,
			ref long context,
			ref SecBufferDesc inputBuffer,
			int requirements,
			int targetDataRep,
			ref long newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					ref context,
					ref inputBuffer,
					requirements,
					targetDataRep,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					ref context,
					ref inputBuffer,
					requirements,
					targetDataRep,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}
		/// <summary>
		/// Server side version of InitializeSecurityContext.
		/// </summary>
		/// <param name="credentialHandle"></param>
		/// <param name="context"></param>
		/// <param name="inputBuffer"></param>
		/// <param name="requirements"></param>
		/// <param name="targetDataRep"></param>
		/// <param name="newContext"></param>
		/// <param name="outputBuffer"></param>
		/// <param name="attributes"></param>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public int AcceptSecurityContext
			( 
			ref long credentialHandle,
			IntPtr context,
			IntPtr inputBuffer,
			int requirements,
			int targetDataRep,
			ref long newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					context,
					inputBuffer,
					requirements,
					targetDataRep,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					context,
					inputBuffer,
					requirements,
					targetDataRep,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}
		/// <summary>
		/// Server side version of InitializeSecurityContext.
		/// </summary>
		/// <param name="credentialHandle"></param>
		/// <param name="context"></param>
		/// <param name="inputBuffer"></param>
		/// <param name="requirements"></param>
		/// <param name="targetDataRep"></param>
		/// <param name="newContext"></param>
		/// <param name="outputBuffer"></param>
		/// <param name="attributes"></param>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public int AcceptSecurityContext
			( 
			ref long credentialHandle,
			IntPtr context,
			ref SecBufferDesc inputBuffer,
			int requirements,
			int targetDataRep,
			ref long newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					context,
					ref inputBuffer,
					requirements,
					targetDataRep,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					context,
					ref inputBuffer,
					requirements,
					targetDataRep,
					ref newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}
		/// <summary>
		/// Server side version of InitializeSecurityContext.
		/// </summary>
		/// <param name="credentialHandle"></param>
		/// <param name="context"></param>
		/// <param name="inputBuffer"></param>
		/// <param name="requirements"></param>
		/// <param name="targetDataRep"></param>
		/// <param name="newContext"></param>
		/// <param name="outputBuffer"></param>
		/// <param name="attributes"></param>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public int AcceptSecurityContext
			( 
			ref long credentialHandle,
			ref long context,
			IntPtr inputBuffer,
			int requirements,
			int targetDataRep,
			IntPtr newContext,
			ref SecBufferDesc outputBuffer,
			ref int attributes,
			ref long timestamp
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					ref context,
					inputBuffer,
					requirements,
					targetDataRep,
					newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}
			else
			{
				return WinNTSspi.AcceptSecurityContext
					(
					ref credentialHandle,
					ref context,
					inputBuffer,
					requirements,
					targetDataRep,
					newContext,
					ref outputBuffer,
					ref attributes,
					ref timestamp
					);
			}

		}

		/// <summary>
		/// Informs the security package of a change in the security context.
		/// </summary>
		/// <param name="contextHandle">A previously acquired context.</param>
		/// <param name="input">A buffer containing the input data.</param>
		/// <returns>The return value.</returns>
		public int ApplyControlToken
			(
			ref long contextHandle,
			ref SecBufferDesc input
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.ApplyControlToken
					(
					ref contextHandle,
					ref input
					);
			}
			else
			{
				return WinNTSspi.ApplyControlToken
					(
					ref contextHandle,
					ref input
					);
			}

		}
		/// <summary>
		/// Completes context construction when the protocol has authentication functions
		/// that must be performed out of the SSPI package. This can occur when the
		/// underlying transport is severing security credentials.
		/// </summary>
		/// <param name="contextHandle">A previously acquired context.</param>
		/// <param name="token">Token to be processed.</param>
		/// <returns>The return value.</returns>
		public int CompleteAuthToken
			(
			ref long contextHandle,
			ref SecBufferDesc token
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.CompleteAuthToken
					(
					ref contextHandle,
					ref token
					);
			}
			else
			{
				return WinNTSspi.CompleteAuthToken
					(
					ref contextHandle,
					ref token
					);
			}

		}
		/// <summary>
		/// Impersonates the client. This is mainly useful for a server but has no
		/// effect in the SSL case.
		/// </summary>
		/// <param name="contextHandle">A previously acquired context handle.</param>
		/// <returns>The return value.</returns>
		public int ImpersonateSecurityContext
			(
			ref long contextHandle
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.ImpersonateSecurityContext
					(
					ref contextHandle
					);
			}
			else
			{
				return WinNTSspi.ImpersonateSecurityContext
					(
					ref contextHandle
					);
			}

		}
		/// <summary>
		/// Terminates the impersonation of the client. This is mainly useful for a server,
		/// but has no effect on the SSL case.
		/// </summary>
		/// <param name="contextHandle">A previously acquired context handle.</param>
		/// <returns>The return value.</returns>
		public int RevertSecurityContext
			(
			ref long contextHandle
			)
		{
			if ( OSVer.IsWin9x )
			{
				return SslWin9xSspi.RevertSecurityContext
					(
					ref contextHandle
					);
			}
			else
			{
				return WinNTSspi.RevertSecurityContext
					(
					ref contextHandle
					);
			}

		}
		#endregion

		#region Constructor

		/// <summary>
		/// Construct an instance of TlsSspi. You do not need to construct this class.
		/// </summary>
		protected TlsSspi()
		{
			tlsFlags = TlsFlags.UseTLS;
			// The initial status is a fixed non-zero code, so StatusCode is not OK before any
			// provider call is made.
			statusCode = (int)SspiReturnCode.TokenContinueNeeded;
			credHandle = 0;
			ctxtHandle = 0;
			// Packages are enumerated during construction, so an unsupported system throws here,
			// before any connection work.
			packageNo = GetPackageNo();
			peerCertificate = null;
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Frees the remote certificate.
		/// </summary>
		protected void FreePeerCertificate()
		{
			if ( peerCertificate != null )
			{
				peerCertificate.Dispose();
				peerCertificate = null;
			}
		}
		/// <summary>
		/// Deletes a previously acquired handle to a security context.
		/// </summary>
		protected void DeleteContext()
		{

			// Handles are treated as unset at zero or below, and reset to zero after release so
			// repeated calls and the finalizer never free one twice.
			if ( ctxtHandle > 0 )
			{
				DeleteSecurityContext( ref ctxtHandle );
				ctxtHandle = 0;
			}
		}
		/// <summary>
		/// Deletes a previously acquired handle to a security credential.
		/// </summary>
		protected void DeleteCredentials()
		{
			if ( credHandle > 0 )
			{
				FreeCredentialsHandle( ref credHandle );
				credHandle = 0;
			}
		}

		/// <summary>
		/// Replaces any existing credential handle. Returns false without acquiring anything only
		/// when allowEmptyCred is false and the list is empty. Otherwise returns true, and failures
		/// surface through SspiError.
		/// </summary>
		protected bool GenCredentials( CertificateList certificates, bool allowEmptyCred, ref SChannelCred secData, CredentialUseFlags credentialUse )
		{
			DeleteCredentials();
			
			bool rc;
			if ( allowEmptyCred )
				rc = true;
			else
			{
				if ( !( rc = certificates.Count > 0 ) ) return rc;
			}

			if ( certificates.Count > 0 )
			{
				secData.cCreds = certificates.Count;
				// Earlier member allocations in secData are released before paCred is reallocated,
				// so the struct can be reused across calls.
				secData.DisposeMembers();
				// paCred is an unmanaged array of certificate context pointers, one IntPtr per
				// certificate. For example, 3 certificates on 64-bit need 24 bytes.
				secData.paCred = Marshal.AllocHGlobal( IntPtr.Size * secData.cCreds );

				for ( int n = 0 ; n < certificates.Count ; n++ )
					Marshal.WriteIntPtr( secData.paCred, IntPtr.Size * n, certificates[ n ].ContextPtr );
			}

			long expiry  = 0;
			// The handle is acquired for the package chosen at construction.
			statusCode = AcquireCredentialsHandle
					(
						null,
						GetPackageName(),
						( int ) credentialUse, 
						0,
						ref secData,
						0,
						0,
						ref credHandle,
						ref expiry
					);
			SspiError.SetSspiErrorIf( statusCode, SspiReturnCode.InternalError );

			return rc;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Encrypts the provided data for a secured transmission.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destination">A destination buffer all encrypted data are written to. Will be cleared.</param>
		/// <param name="sourceSize">How many bytes to encrypt.</param>
		/// <returns>The SSPI return code.</returns>
		public SspiReturnCode Encrypt( Stream source, Stream destination, int sourceSize )
		{
			SspiReturnCode rc = SspiReturnCode.OK;
			long basePos = destination.Position;

			try
			{
				int pos = 0;
				SecBuffer [] sb = new SecBuffer[ 4 ];
				// Plaintext is cut into chunks of at most cbMaximumMessage, each sealed as its own
				// record. For example, 40000 bytes with a 16384 maximum gives records of 16384,
				// 16384 and 7232 bytes.
				while ( pos < sourceSize )
				{
					int cnt = sourceSize - pos;
					if ( cnt > StreamSizes.cbMaximumMessage )
						cnt = StreamSizes.cbMaximumMessage;

					// The header and trailer buffers are sized from the context's stream sizes.
					// The fourth Empty buffer is part of the layout handed to the provider.
					sb[ 0 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_STREAM_HEADER, new byte[ StreamSizes.cbHeader ] );
					sb[ 1 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_DATA, new byte[ cnt ] );
					sb[ 2 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_STREAM_TRAILER, new byte[ StreamSizes.cbTrailer ] );
					sb[ 3 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_EMPTY, null );
					source.Read( sb[ 1 ].Buffer, 0, cnt );
					pos += cnt;
				
					SecBufferDesc sbd = new SecBufferDesc( ( int ) BufferAttributeFlags.SECURITY_NULL, sb );

					try
					{
						// NT systems use EncryptMessage and others use SealMessage, and both take
						// the same buffer descriptor.
						if ( OSVer.IsWinNt )
						{
							statusCode = EncryptMessage
								(
								ref ctxtHandle,
								( int ) BufferAttributeFlags.SECURITY_NULL,
								ref sbd,
								( int ) BufferAttributeFlags.SECURITY_NULL
								);
						}
						else
						{
							statusCode = SealMessage
								(
								ref ctxtHandle,
								( int ) BufferAttributeFlags.SECURITY_NULL,
								ref sbd,
								( int ) BufferAttributeFlags.SECURITY_NULL
								);
						}
						rc = SspiError.CheckSspiError( statusCode );

						// The header, data and trailer are read back from native memory because
						// the provider may shrink them. Only their returned lengths are written to
						// destination, in that order.
						sb[ 0 ] = new SecBuffer( sbd.pBuffers );
						sb[ 1 ] = new SecBuffer( sbd.pBuffers, SecBuffer.Size );
						sb[ 2 ] = new SecBuffer( sbd.pBuffers, SecBuffer.Size * 2 );

						if ( sb[ 0 ].Buffer != null )
							destination.Write( sb[ 0 ].Buffer, 0, sb[ 0 ].Buffer.Length );
						if ( sb[ 1 ].Buffer != null )
							destination.Write( sb[ 1 ].Buffer, 0, sb[ 1 ].Buffer.Length );
						if ( sb[ 2 ].Buffer != null )
							destination.Write( sb[ 2 ].Buffer, 0, sb[2].Buffer.Length );
					}
					finally
					{
						sbd.DisposeMembers();
					}
				}
			}
			finally
			{
				// Rewinding moves source back by sourceSize and destination back to its start, so
				// the caller can read the ciphertext from where it began. The source rewind is
				// skipped when its position is below sourceSize.
				if ( source.Position >= sourceSize )
					source.Position = source.Position - sourceSize;
				destination.Position = basePos;
			}
			return rc;
		}


		/// <summary>
		/// Decrypts the provided data for a secured transmission.
		/// </summary>
		/// <param name="source">A source buffer that contains encrypted data. After the decrypt, the data pointer will point after last decrrypted data.</param>
		/// <param name="destination">A destination buffer all decrypted data are written to.</param>
		/// <param name="extraBuffer">An optional extra buffer that will hold extra data.</param>
		/// <returns>The SSPI return code.</returns>
		public SspiReturnCode Decrypt( Stream source, Stream destination, Stream extraBuffer )
		{
			bool extraDataPending = false;
			bool decryptedBlock = false;
			SspiReturnCode rc = SspiReturnCode.OK;
			// Only the unread part of source is taken. Source is rewound afterwards, so this
			// method never advances the caller's read position.
			int srcCount = ( int ) ( source.Length - source.Position );
			byte [] extraData = new byte[ srcCount ];
			source.Read( extraData, 0, srcCount );
			source.Position = source.Position - srcCount;
			int extraDataLen = srcCount;
			SecBuffer [] sb = new SecBuffer[ 4 ];

			do
			{

				// Fewer than 6 bytes cannot hold a record header plus any payload, so the loop
				// stops and asks for more input instead of calling the provider.
				if ( extraDataLen < 6 )//Header is 5 bytes, but change depending on protocol.  Making sure more than the header is loaded is a good idea.
				{
					// If an earlier pass already produced plaintext, the leftover bytes go to
					// extraBuffer, rewound to their start, and the caller is told to continue
					// while gathering more. Otherwise nothing was decrypted and plain
					// MoreDataNeeded is returned.
					if ( decryptedBlock )
					{
						extraBuffer.SetLength( 0 );
						if ( extraData != null )
						{
							extraBuffer.Write( extraData, 0, extraDataLen );
							extraBuffer.Position = extraBuffer.Position - extraDataLen;
						}
						rc = SspiReturnCode.ContinueAndMoreDataNeeded;
					}
					else
						rc = SspiReturnCode.MoreDataNeeded;
					break;
				}


				// The provider decrypts in place inside the single Data buffer and reports where
				// header, plaintext, trailer and any unused Extra bytes are in the four returned
				// buffers, so three Empty slots must be supplied.
				sb[ 0 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_DATA, extraData );
				sb[ 1 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_EMPTY, null );
				sb[ 2 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_EMPTY, null );
				sb[ 3 ] = new SecBuffer( ( int ) SecBufferType.SECBUFFER_EMPTY, null );
				SecBufferDesc sbd = new SecBufferDesc( ( int ) BufferAttributeFlags.SECURITY_NULL, sb );

				try
				{
					if ( OSVer.IsWinNt )
					{
						statusCode = DecryptMessage
							(
							ref ctxtHandle,
							ref sbd,
							( int ) BufferAttributeFlags.SECURITY_NULL,
							IntPtr.Zero
							);
					}
					else
					{
						statusCode = UnsealMessage
							(
							ref ctxtHandle,
							ref sbd,
							( int ) BufferAttributeFlags.SECURITY_NULL,
							IntPtr.Zero
							);
					}
					
					rc = SspiError.CheckSspiError( statusCode );
			
					// The native call rewrites the buffer descriptors, so all four are read back
					// from the native memory instead of from the managed array passed in.
					sb[ 0 ] = new SecBuffer( sbd.pBuffers );
					sb[ 1 ] = new SecBuffer( sbd.pBuffers, SecBuffer.Size );
					sb[ 2 ] = new SecBuffer( sbd.pBuffers, SecBuffer.Size * 2 );
					sb[ 3 ] = new SecBuffer( sbd.pBuffers, SecBuffer.Size * 3 );

					for ( int n = 0 ; n < sb.Length ; n++ )
					{
						switch ( sb[ n ].BufferType )
						{
							case ( int ) SecBufferType.SECBUFFER_DATA: 
								// With MoreDataNeeded or ClosingNeeded the Data buffer holds
								// unprocessed ciphertext, not plaintext. It is saved to
								// extraBuffer for the next call. ClosingNeeded is kept so the
								// caller still sees the shutdown.
								if ( rc == SspiReturnCode.MoreDataNeeded || rc == SspiReturnCode.ClosingNeeded )
								{
									extraBuffer.SetLength( 0 );
									if ( sb[ n ].Buffer != null )
									{
										extraBuffer.Write( sb[ n ].Buffer, 0, sb[ n ].Buffer.Length );
										extraBuffer.Position = extraBuffer.Position - sb[ n ].Buffer.Length;
									}
									if ( rc != SspiReturnCode.ClosingNeeded )
										rc = SspiReturnCode.ContinueAndMoreDataNeeded;
								}
								else
								{
									decryptedBlock = true;
									if ( sb[ n ].Buffer != null )
										destination.Write( sb[ n ].Buffer, 0, sb[ n ].Buffer.Length );

								}
								// A Data buffer alone ends the loop. Only an Extra buffer found
								// later in the same pass sets extraDataPending again.
								extraDataPending = false;
								break;
							// Extra holds bytes of the next record that followed the one just
							// decrypted. They become the input of the next pass, which makes the
							// loop drain every complete record in the source.
							case ( int ) SecBufferType.SECBUFFER_EXTRA:
								extraDataLen = sb[ n ].Buffer.Length;
								extraData = sb[ n ].Buffer;
								extraDataPending = true;
								break;
							// Missing means the last record is incomplete. Handling matches the
							// short-input case above, and n is set past the end to skip any
							// remaining buffers.
							case ( int ) SecBufferType.SECBUFFER_MISSING: 
								if ( decryptedBlock )
								{
									extraBuffer.SetLength( 0 );
									if ( extraData != null )
									{
										extraBuffer.Write( extraData, 0, extraDataLen );
										extraBuffer.Position = extraBuffer.Position - extraDataLen;
									}
									rc = SspiReturnCode.ContinueAndMoreDataNeeded;
								}
								else
									rc = SspiReturnCode.MoreDataNeeded;
								extraDataPending = false;
								n = sb.Length;
								break;
						}
				
					}
				}
				finally
				{
					// Native buffer memory is released every pass, even when the provider call or
					// a stream write throws.
					sbd.DisposeMembers();
				}
			}while ( extraDataPending );
			return rc;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the StreamSizes of the current security context.
		/// </summary>
		public SecPkgContext_StreamSizes StreamSizes
		{
			get
			{
				// Stream sizes are queried once and cached. A zero header size marks the cache as
				// not yet filled, which requires a completed context handle at first use.
				if ( streamSizes.cbHeader == 0 )
				{
					SspiError.SetSspiErrorIf
						(
							QueryContextAttributes
							(
								ref ctxtHandle, 
								( int ) ContextAttributes.SECPKG_ATTR_STREAM_SIZES, 
								ref streamSizes
							) != ( int ) SspiReturnCode.OK,
							SspiReturnCode.QueryAttributesFailed
						);
				}
				return streamSizes;
			}
		}

		/// <summary>
		/// Gets the peer certificate.
		/// </summary>
		public Certificate PeerCertificate
		{
			get{ return peerCertificate; }
		}

		/// <summary>
		/// Gets a bool which indicates whether the connection is certified by third party.
		/// </summary>
		public bool Certified
		{
			get{ return certified; }
		}

		/// <summary>
		/// The last SSPI status code.
		/// </summary>
		public int StatusCode
		{
			get{ return statusCode; }
		}

		/// <summary>
		/// Gets or sets the CertificateVerifyFlags by which to verify the peer certificate.
		/// </summary>
		public CertificateVerifyFlags CertificateFlags
		{
			get{ return certificateFlags; }
			set{ certificateFlags = value; }
		}

		/// <summary>
		/// Gets or sets the TlsFlags.
		/// </summary>
		public TlsFlags TlsFlags
		{
			get{ return tlsFlags; }
			set{ tlsFlags = value; }
		}

		#endregion

		#region Destructor / Finalizer

		~TlsSspi()
		{
			Dispose(false);
		}

		/// <summary>
		/// The peer certificate is a managed object and is disposed only on explicit Dispose.
		/// Native context and credential handles are released on both paths.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if ( disposing )
				FreePeerCertificate();
			DeleteContext();
			DeleteCredentials();
		}
	
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose( true );
			System.GC.SuppressFinalize( this );
		}

		#endregion

		#region Package Methods
		/// <summary>
		/// Picks the most preferred package the system offers: the lowest index into PACKAGE_NAMES
		/// that matches any enumerated package name. Raises UnsupportedSecurityPackage when none
		/// match, so a constructed instance always has a valid packageNo.
		/// </summary>
		private int GetPackageNo()
		{
			int pkgnum;
			IntPtr infoptr;
			int i = 0;
			int found = PACKAGE_NAMES.Length;

			EnumerateSecurityPackages( out pkgnum, out infoptr );
			try
			{
				for ( int n = 0; n < pkgnum; n++ )
				{
					for ( i = 0; i < PACKAGE_NAMES.Length; i++ )
					{
						// Each SecPkgInfo entry is read by stepping the enumerated pointer by the
						// marshalled struct size per entry, so the struct layout must match the
						// native one or later entries are misread. The name comparison is
						// case-sensitive and culture-invariant.
						if ( string.Compare( ( ( SecPkgInfo ) Marshal.PtrToStructure( new IntPtr( infoptr.ToInt64() + n * Marshal.SizeOf( typeof ( SecPkgInfo ) ) ),
							typeof ( SecPkgInfo ) ) ).Name, PACKAGE_NAMES[ i ], false, 
							System.Globalization.CultureInfo.InvariantCulture ) == 0 )
						{
							// A later package only replaces an earlier match when it ranks higher
							// in PACKAGE_NAMES. For example, finding "NTLM" (index 2) and then
							// "Microsoft SSL 3.0" (index 1) leaves found at 1.
							if ( i < found )
							{
								found = i;
								break;
							}
							break;
						}
					}
				}
			}
			finally
			{
				// The enumeration buffer is returned to the provider even when reading an entry
				// throws.
				FreeContextBuffer( infoptr );
			}
			// found starts at PACKAGE_NAMES.Length, so still being there means no name matched.
			SspiError.SetSspiErrorIf( found >= PACKAGE_NAMES.Length, SspiReturnCode.UnsupportedSecurityPackage );
			return found;
		}
		
		protected string GetPackageName()
		{
			return PACKAGE_NAMES[ packageNo ];
		}
		#endregion
	}
	#endregion
}
