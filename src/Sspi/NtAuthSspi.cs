using System;
using System.IO;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The Windows integrated (NTLM) exchange shared by NtAuthClientSspi and NtAuthServerSspi:
	/// each GenChallenge call takes the peer's token from a stream and leaves the token to send
	/// back in the same stream. It calls security.dll, so it runs on Windows NT only.
	/// </summary>
	public abstract class NtAuthSspi : IDisposable
	{
		internal long credHandle;
		internal long ctxtHandle;
		internal int statusCode;

		/// <summary>
		/// The token in buffer, read from its start, or null when buffer is empty.
		/// </summary>
		internal static byte[] ReadToken(Stream buffer)
		{
			if (buffer.Length == 0)
				return null;
			byte[] token = new byte[buffer.Length];
			buffer.Position = 0;
			buffer.Read(token, 0, token.Length);
			return token;
		}

		/// <summary>
		/// Throws on a failed step, completes the token when the package asks for it, and leaves
		/// the token to send in buffer (empty when there is none). Returns true when the exchange
		/// is complete.
		/// </summary>
		internal bool EndStep(Stream buffer, ref SecBufferDesc outSecBufferDesc)
		{
			SspiError.CheckSspiError(statusCode);
			if (statusCode == (int)SspiReturnCode.CompleteNeeded || statusCode == (int)SspiReturnCode.CompleteAndContinue)
				SspiError.CheckSspiError(WinNTSspi.CompleteAuthToken(ref ctxtHandle, ref outSecBufferDesc));

			SecBuffer outSecBuffer = new SecBuffer(outSecBufferDesc.pBuffers);
			try
			{
				buffer.SetLength(0);
				if (outSecBuffer.Buffer != null)
				{
					buffer.Write(outSecBuffer.Buffer, 0, outSecBuffer.Buffer.Length);
					buffer.Position = 0;
				}
			}
			finally
			{
				if (outSecBuffer.pBuffer != IntPtr.Zero)
					WinNTSspi.FreeContextBuffer(outSecBuffer.pBuffer);
			}
			return statusCode == (int)SspiReturnCode.OK || statusCode == (int)SspiReturnCode.CompleteNeeded;
		}

		~NtAuthSspi()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (ctxtHandle != 0)
			{
				WinNTSspi.DeleteSecurityContext(ref ctxtHandle);
				ctxtHandle = 0;
			}
			if (credHandle != 0)
			{
				WinNTSspi.FreeCredentialsHandle(ref credHandle);
				credHandle = 0;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
