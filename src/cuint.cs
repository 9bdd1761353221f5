using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Expand.Net
{
	#region Delegates

	public delegate void ParseTableCellTagEventHandler(object sender, ParseTableCellTagEventArgs e);
	public delegate void ParseTableEventHandler(object sender, ParseTableEventArgs e);
	public delegate void ParseTableRowEventHandler(object sender, ParseTableRowEventArgs e);
	public delegate void ParseTagEventHandler(object sender, ParseTagEventArgs e);

	/// <summary>
	/// Receives the connection and a data context rather than the usual sender and event args pair.
	/// </summary>
	public delegate void ProcessDataEventHandler(
		CommandConnection connection,
		ProcessDataContext context);

	public delegate void RelayMessageEventHandler(object sender, RelayMessageEventArgs e);
	public delegate void ResolveMxEventHandler(object sender, ResolveMxEventArgs e);
	public delegate void ResponseSentEventHandler(object sender, ResponseSentEventArgs e);
	public delegate void ServerErrorEventHandler(object sender, ServerErrorEventArgs e);
	public delegate void SmtpAuthenticateEventHandler(object sender, SmtpAuthenticateEventArgs e);

	public delegate void SmtpCommandHandler(
		SmtpCommandConnection connection, 
		string command, 
		TcpCommandParams parameters);

	public delegate void SmtpConnectionEventHandler(object sender, SmtpConnectionEventArgs e);
	public delegate void SmtpMailFromEventHandler(object sender, SmtpMailFromEventArgs e);
	public delegate void SmtpMessageReceivedEventHandler(object sender, SmtpMessageReceivedEventArgs e);
	public delegate void SmtpRecipientToEventHandler(object sender, SmtpRecipientToEventArgs e);
	public delegate void SocketProgressEventHandler(object sender, SocketProgressEventArgs e);
	public delegate void TcpListEventHandler(object sender, TcpListEventArgs e);
	public delegate void TcpTextEventHandler(object sender, TcpTextEventArgs e);
	public delegate void UdpPacketEventHandler(object sender, UdpPacketEventArgs e);
	public delegate void UpdateCookieEventHandler(object sender, UpdateCookieEventArgs args);
	public delegate void ValidationMessageEventHandler(object sender, ValidationMessageEventArgs e);
	public delegate void ValidationSentEventHandler(object sender, ValidationSentEventArgs e);

	public delegate void VerifyClientEventHandler(Object sender, VerifyClientEventArgs e);
	public delegate void VerifyPeerEventHandler(object sender, VerifyPeerEventArgs e);
	public delegate void WebDavPropertyEventHandler(object sender, WebDavPropertyEventArgs e);

	#endregion

	#region Enums

	/// <summary>
	/// This enum is not marked as flags, yet its values are single high bits; combining them with
	/// OR yields a value that matches no named member.
	/// </summary>
	public enum RevocationFlags
	{
		None = 0,
		CheckEndOnly = 0x10000000,
		CheckAll = 0x20000000,
		ExcludeRoot = 0x40000000
	}

	/// <summary>
	/// ExplicitAllow and ExplicitRequire both begin unencrypted; they differ in whether a client
	/// that never upgrades may keep going.
	/// </summary>
	public enum ServerTlsMode
	{
		/// <summary>
		/// Doesn't Support TLS.
		/// </summary>
		None,
		/// <summary>
		/// Implicit TLS/SSL.
		/// </summary>
		Implicit,
		/// <summary>
		/// Explicit TLS/SSL, Allows non-TLS/SSL connections.
		/// </summary>
		ExplicitAllow,
		/// <summary>
		/// Explicit TLS/SSL, Don't allow non-TLS/SSL connections.
		/// </summary>
		ExplicitRequire
	}

	/// <summary>
	/// Replace discards all existing flags, while Add and Remove change only the named flags.
	/// </summary>
	public enum SetFlagsMethod
	{
		/// <summary>
		/// Overrides all the flags with the new value.
		/// </summary>
		Replace,
		/// <summary>
		/// Adds the new flag value to the existing flags.
		/// </summary>
		Add,
		/// <summary>
		/// Removes the specified flag from the existing flags.
		/// </summary>
		Remove
	}

	/// <summary>
	/// Declared in the order of an SMTP exchange: connect, greeting, sender, recipients, then
	/// message data.
	/// </summary>
	public enum SmtpConnectionState
	{
		Connect,
		Helo,
		Mail,
		Rcpt,
		Data
	}

	public enum SmtpMailDataAction
	{
		Ok,
		MailBoxFull,
		SystemFull,
		ProcessingError,
		TransactionFailed
	}

	public enum SmtpMailFromAction
	{
		Accept,
		Reject
	}

	public enum SmtpRcptToAction
	{
		AddressOk,
		RelayDenied,
		BadAddress,
		Forward,
		NotForward,
		TooManyAddresses,
		Disabled
	}

	public enum SocksConnectionState
	{
		/// <summary>
		/// Negotiating with the server about socks version, socks authentication methods, ....
		/// </summary>
		Hello,
		/// <summary>
		/// Only used in UserPass autentication, V.5
		/// </summary>
		Authenticate,
		/// <summary>
		/// When all the negotiation finished and waiting to receive a connect/bind/udpassociate command.
		/// </summary>
		Command,
		/// <summary>
		/// When all the negotiation and creating new connection and bind are over and data is transfereing between this proxy and remote host.
		/// </summary>
		Data
	}

	internal enum SymbolType
	{
		DontCare,
		Quote,
		Delimiter,
		WhiteSpace
	}

	/// <summary>
	/// Default is the first member, so an uninitialized WebDavDepth field is Default rather than
	/// any explicit depth.
	/// </summary>
	public enum WebDavDepth
	{
		Default,
		ResourceOnly,
		ResourceAndChildren,
		Infinity
	}

	public enum WebDavLockScope
	{
		Exclusive,
		Shared
	}

	/// <summary>
	/// None is zero and therefore the default value for an uninitialized field.
	/// </summary>
	public enum RssTextEncoding
	{
		None = 0,
		UseCData
	}

	public enum RssVersion
	{
		/// <summary>
		/// Rss091 is zero and therefore the default version for an uninitialized field.
		/// </summary>
		Rss091 = 0,
		Rss092,
		Rss20
	}

	#region Cryptography Enums

	namespace CryptApi
	{
		internal enum ALG_ID
		{
			NONE = 0,
			AT_KEYEXCHANGE = 0x00000001,
			AT_SIGNATURE = 0x00000002
		}

		internal enum CertificateEncoding
		{
			/// <summary>
			/// Certificate and message encodings are usually combined with OR, for example
			/// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING gives 0x00010001.
			/// </summary>
			CRYPT_ASN_ENCODING = 0x00000001,
			CRYPT_NDR_ENCODING = 0x00000002,
			PKCS_7_ASN_ENCODING = 0x00010000,
			PKCS_7_NDR_ENCODING = 0x00020000,
			/// <summary>
			/// X509 encodings share the values 1 and 2 with the CRYPT encodings, so an X509 value
			/// and a CRYPT value are the same enum member at run time and cannot be told apart when
			/// switching on this type.
			/// </summary>
			X509_ASN_ENCODING = 0x00000001,
			X509_NDR_ENCODING = 0x00000002
		}

		internal enum CertificateNameType
		{
			CERT_SIMPLE_NAME_STR = 1,
			CERT_OID_NAME_STR = 2,
			CERT_X500_NAME_STR = 3
		}

		internal enum CryptContextFlags
		{
			/// <summary>
			/// Stored as int, so the value 0xF0000000 needs unchecked to fit; it still reaches the
			/// native call with the same 32-bit pattern.
			/// </summary>
			CRYPT_VERIFYCONTEXT = unchecked((int)0xF0000000),
			CRYPT_NEWKEYSET = 0x00000008,
			CRYPT_DELETEKEYSET = 0x00000010,
			CRYPT_MACHINE_KEYSET = 0x00000020,
			CRYPT_SILENT = 0x00000040
		}

		internal enum GetKeyParamFlags
		{
			KP_ALGID = 7,
			KP_KEYLEN = 9
		}

		internal enum GetProvParamEnumFlags
		{
			None = 0,
			CRYPT_FIRST = 0x00000001,
			CRYPT_NEXT = 0x00000002
		}

		internal enum GetProvParamFlags
		{
			PP_ENUMCONTAINERS = 0x00000002
		}

		internal enum OidInfoFlags
		{
			CRYPT_OID_INFO_OID_KEY = 1,
			CRYPT_OID_INFO_NAME_KEY = 2,
			CRYPT_OID_INFO_ALGID_KEY = 3,
			CRYPT_OID_INFO_SIGN_KEY = 4
		}

		//Structures

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		struct CRYPT_OID_INFO
		{
			public int cbSize;
			/// <summary>
			/// The OID is marshalled as an ANSI string while the name is wide, so each field gets
			/// its own MarshalAs rather than relying on CharSet.Auto.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)] 
			public string pszOID;
			[MarshalAs(UnmanagedType.LPWStr)] 
			public string pwszName;
			public int dwGroupId;
			public int dwValue;
			public CRYPT_DATA_BLOB ExtraInfo;
		}

		/// <summary>
		/// Every string field carries an explicit LPWStr, so the CharSet.Auto setting does not
		/// change how these strings are marshalled.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		public struct CRYPT_KEY_PROV_INFO
		{
			[MarshalAs(UnmanagedType.LPWStr)] 
			public string pwszContainerName;
			[MarshalAs(UnmanagedType.LPWStr)] 
			public string pwszProvName;
			public int dwProvType;
			public int dwFlags;
			public int cProvParam;
			public IntPtr rgProvParam;
			public int dwKeySpec;
		}

		//Delegates

		internal delegate IntPtr PFN_CRYPT_GET_SIGNER_CERTIFICATE(
												IntPtr pvGetArg,
												int dwCertEncodingType,
												IntPtr pSignerId,
												IntPtr hMsgCertStore);
	}

	#endregion

	#region Debug Enums

	namespace Debug
	{
		public enum LogEntryDirection
		{
			Enter,
			Leave,
			Inside
		}
	}

	#endregion

	#region Sspi Enums

	namespace Sspi
	{
		/// <summary>
		/// The Sspi enums use long as their underlying type while the interface methods take int,
		/// so a value must be cast down when passed; all the values shown fit in 32 bits.
		/// </summary>
		internal enum AuthTypes : long
		{
			AUTHTYPE_CLIENT = 1,
			AUTHTYPE_SERVER = 2
		}

		/// <summary>
		/// These members are single bits meant to be ORed; None is zero, so combining None with any
		/// flag leaves that flag unchanged.
		/// </summary>
		[Flags]
		public enum CertificateVerifyFlags : long
		{
			None = 0x00,
			IgnoreRevocation = 0x00000080,
			IgnoreUnknownAuthority = 0x00000100,
			IgnoreWrongUsage = 0x00000200,
			IgnoreCommonNameInvalid = 0x00001000,
			IgnoreDateInvalid = 0x00002000
		}

		[Flags]
		internal enum ClientContextReq : long
		{
			ISC_REQ_DELEGATE = 0x00000001,
			ISC_REQ_MUTUAL_AUTH = 0x00000002,
			ISC_REQ_REPLAY_DETECT = 0x00000004,
			ISC_REQ_SEQUENCE_DETECT = 0x00000008,
			ISC_REQ_CONFIDENTIALITY = 0x00000010,
			ISC_REQ_USE_SESSION_KEY = 0x00000020,
			ISC_REQ_PROMPT_FOR_CREDS = 0x00000040,
			ISC_REQ_USE_SUPPLIED_CREDS = 0x00000080,
			ISC_REQ_ALLOCATE_MEMORY = 0x00000100,
			ISC_REQ_USE_DCE_STYLE = 0x00000200,
			ISC_REQ_DATAGRAM = 0x00000400,
			ISC_REQ_CONNECTION = 0x00000800,
			ISC_REQ_CALL_LEVEL = 0x00001000,
			ISC_REQ_EXTENDED_ERROR = 0x00004000,
			ISC_REQ_STREAM = 0x00008000,
			ISC_REQ_INTEGRITY = 0x00010000,
			ISC_REQ_IDENTIFY = 0x00020000,
			ISC_REQ_NULL_SESSION = 0x00040000
		}

		[Flags]
		internal enum ClientContextRet : long
		{
			ISC_RET_DELEGATE = 0x00000001,
			ISC_RET_MUTUAL_AUTH = 0x00000002,
			ISC_RET_REPLAY_DETECT = 0x00000004,
			ISC_RET_SEQUENCE_DETECT = 0x00000008,
			ISC_RET_CONFIDENTIALITY = 0x00000010,
			ISC_RET_USE_SESSION_KEY = 0x00000020,
			ISC_RET_USED_COLLECTED_CREDS = 0x00000040,
			ISC_RET_USED_SUPPLIED_CREDS = 0x00000080,
			ISC_RET_ALLOCATED_MEMORY = 0x00000100,
			ISC_RET_USED_DCE_STYLE = 0x00000200,
			ISC_RET_DATAGRAM = 0x00000400,
			ISC_RET_CONNECTION = 0x00000800,
			ISC_RET_INTERMEDIATE_RETURN = 0x00001000,
			ISC_RET_CALL_LEVEL = 0x00002000,
			ISC_RET_EXTENDED_ERROR = 0x00004000,
			ISC_RET_STREAM = 0x00008000,
			ISC_RET_INTEGRITY = 0x00010000,
			ISC_RET_IDENTIFY = 0x00020000,
			ISC_RET_NULL_SESSION = 0x00040000,
			ISC_RET_MANUAL_CRED_VALIDATION = 0x00080000,
			ISC_RET_RESERVED1 = 0x00100000,
			ISC_RET_FRAGMENT_ONLY = 0x00200000
		}

		internal enum ContextAttributes : long
		{
			/// <summary>
			/// Pairs with the QueryContextAttributes overload taking ref IntPtr, which receives a
			/// pointer; SECPKG_ATTR_STREAM_SIZES pairs with the overload that fills
			/// SecPkgContext_StreamSizes.
			/// </summary>
			SECPKG_ATTR_REMOTE_CERT_CONTEXT = 0x53,
			SECPKG_ATTR_STREAM_SIZES = 4
		}

		[Flags]
		public enum CredentialUseFlags : long
		{
			SECPKG_CRED_INBOUND = 1,
			SECPKG_CRED_OUTBOUND = 2,
			/// <summary>
			/// SECPKG_CRED_BOTH is the OR of the inbound and outbound bits, 1 | 2 = 3, so testing
			/// for either direction with a mask also matches BOTH.
			/// </summary>
			SECPKG_CRED_BOTH = 3
		}

		[Flags]
		internal enum SChannelCredFlags : long
		{
			SCH_CRED_NO_SYSTEM_MAPPER = 0x02,
			SCH_CRED_NO_SERVERNAME_CHECK = 0x04,
			SCH_CRED_MANUAL_CRED_VALIDATION = 0x08,
			SCH_CRED_NO_DEFAULT_CREDS = 0x10,
			SCH_CRED_AUTO_CRED_VALIDATION = 0x20,
			SCH_CRED_USE_DEFAULT_CREDS = 0x40
		}

		internal enum SChannelProtocols : long
		{
			//SSL 2.0 Server-side
			SP_PROT_SSL2_SERVER = 0x00000004,
			//SSL 2.0 Client-side
			SP_PROT_SSL2_CLIENT = 0x00000008,
			//SSL 3.0 Server-side
			SP_PROT_SSL3_SERVER = 0x00000010,
			//SSL 3.0 Client-side
			SP_PROT_SSL3_CLIENT = 0x00000020,
			//TLS 1.0 Server-side
			SP_PROT_TLS1_SERVER = 0x00000040,
			//TLS 1.0 Client-side
			SP_PROT_TLS1_CLIENT = 0x00000080
		}

		internal enum SecBufferType : long
		{
			SECBUFFER_EMPTY = 0,
			SECBUFFER_DATA = 1,
			SECBUFFER_TOKEN = 2,
			SECBUFFER_PKG_PARAMS = 3,
			SECBUFFER_MISSING = 4,
			SECBUFFER_EXTRA = 5,
			SECBUFFER_STREAM_TRAILER = 6,
			SECBUFFER_STREAM_HEADER = 7,
			SECBUFFER_NEGOTIATION_INFO = 8
		}

		/// <summary>
		/// Several overloads exist per call so a parameter can be passed either as a ref structure
		/// or as IntPtr; passing IntPtr.Zero stands for a null pointer, as on a first call with no
		/// existing context or no input token.
		/// </summary>
		internal interface ISspiInterface
		{
			int AcceptSecurityContext(
										ref long credentialHandle,
										ref long context,
										ref SecBufferDesc inputBuffer,
										int requirements,
										int targetDataRep,
										ref long newContext,
										ref SecBufferDesc outputBuffer,
										ref int attributes,
										ref long timestamp);

			/// <summary>
			/// Both context and inputBuffer are IntPtr here, matching the first accept call where
			/// there is neither a prior context nor input yet.
			/// </summary>
			int AcceptSecurityContext(
										ref long credentialHandle,
										IntPtr context,
										IntPtr inputBuffer,
										int requirements,
										int targetDataRep,
										ref long newContext,
										ref SecBufferDesc outputBuffer,
										ref int attributes,
										ref long timestamp);

			int AcceptSecurityContext(
									  ref long credentialHandle,
									  IntPtr context,
									  ref SecBufferDesc inputBuffer,
									  int requirements,
									  int targetDataRep,
									  ref long newContext,
									  ref SecBufferDesc outputBuffer,
									  ref int attributes,
									  ref long timestamp);

			/// <summary>
			/// newContext is IntPtr in this overload, so the caller may pass a null pointer when no
			/// new handle needs to be written back.
			/// </summary>
			int AcceptSecurityContext(
										ref long credentialHandle,
										ref long context,
										IntPtr inputBuffer,
										int requirements,
										int targetDataRep,
										IntPtr newContext,
										ref SecBufferDesc outputBuffer,
										ref int attributes,
										ref long timestamp);

			int AcquireCredentialsHandle(
											  string principal,
											  string moduleName,
											  int usage,
											  int logonID,
											  ref AuthIdentity authdata,
											  int keyCallback,
											  int keyArgument,
											  ref long handle,
											  ref long timestamp);
			
			int AcquireCredentialsHandle(
											  string principal,
											  string moduleName,
											  int usage,
											  int logonID,
											  IntPtr authData,
											  int keyCallback,
											  int keyArgument,
											  ref long handle,
											  ref long timestamp);

			int AcquireCredentialsHandle(
											  string principal,
											  string moduleName,
											  int usage,
											  int logonID,
											  ref SChannelCred authdata,
											  int keyCallback,
											  int keyArgument,
											  ref long handle,
											  ref long timestamp);

			int ApplyControlToken(ref long contextHandle, ref SecBufferDesc input);
			int CompleteAuthToken(ref long contextHandle, ref SecBufferDesc token);
			int DecryptMessage(ref long contextHandle, ref SecBufferDesc message, int messageSeqNo, IntPtr pfQOP);
			int DeleteSecurityContext(ref long handle);
			int EncryptMessage(ref long contextHandle, int qualityOfProtection, ref SecBufferDesc input, int sequenceNumber);
			int EnumerateSecurityPackages(out int pkgnum, out IntPtr arrayptr);
			/// <summary>
			/// Buffers returned by the package, such as the array from EnumerateSecurityPackages or
			/// a pointer from QueryContextAttributes, are passed here to be released.
			/// </summary>
			int FreeContextBuffer(IntPtr contextBuffer);
			int FreeCredentialsHandle(ref long handle);

			int ImpersonateSecurityContext(ref long contextHandle);

			int InitializeSecurityContext(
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
										  ref long timestamp);

			int InitializeSecurityContext(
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
										  ref long timestamp);

			int InitializeSecurityContext(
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
											ref long timestamp);

			/// <summary>
			/// The caller owns the pointer written into name and releases it afterwards.
			/// </summary>
			int QueryContextAttributes(ref long ContextHandle,	int ulAttribute, ref IntPtr name);
			int QueryContextAttributes(ref long ContextHandle, int ulAttribute, ref SecPkgContext_StreamSizes name);
			int QueryCredentialAttributes(ref long phContext, int attribute, IntPtr buffer);

			int RevertSecurityContext(ref long contextHandle);
			int SealMessage(ref long contextHandle, int qualityOfProtection,ref SecBufferDesc input,int sequenceNumber);
			int UnsealMessage(ref long contextHandle, ref SecBufferDesc message, int messageSeqNo, IntPtr pfQOP);
		}

	}

	#endregion

	#endregion
}
