/*
 * Declares the SSPI calls for accepting contexts, acquiring credentials, applying and completing
 * tokens and decrypting messages. Overloads differ only in how pointer arguments are passed: a ref
 * structure or handle when a value is supplied, an IntPtr where a caller may pass IntPtr.Zero
 * instead. Handles and timestamps are 64-bit values passed by ref.
 */
using System;

namespace Expand.Net.Sspi
{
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
		/// Variant taking the existing context and input buffer as IntPtr, so either may be
		/// IntPtr.Zero.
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

		/// <summary>
		/// Variant with an IntPtr context but a real input buffer descriptor.
		/// </summary>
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
		/// Variant passing the input buffer and new-context pointer as IntPtr.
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

		/// <summary>
		/// Takes explicit user, domain and password through an AuthIdentity structure.
		/// </summary>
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
		
		/// <summary>
		/// IntPtr form, so callers can pass IntPtr.Zero for no authentication data.
		/// </summary>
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

		/// <summary>
		/// Form taking an SChannelCred structure as the credential data.
		/// </summary>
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
	}
}
