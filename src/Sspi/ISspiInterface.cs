using System;

namespace Expand.Net.Sspi
{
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
