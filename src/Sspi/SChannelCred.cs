using System;
using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The native SCHANNEL_CRED. dwFlags takes SChannelCredFlags and grbitEnabledProtocols
	/// SChannelProtocols values, cast to int; zero protocols means the system's defaults.
	/// paCred is the native array of certificate contexts, which DisposeMembers frees.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SChannelCred
	{
		public const int SCHANNEL_CRED_VERSION = 4;

		public int dwVersion;
		public int cCreds;
		public IntPtr paCred;
		public IntPtr hRootStore;
		public int cMappers;
		public IntPtr aphMappers;
		public int cSupportedAlgs;
		public IntPtr palgSupportedAlgs;
		public int grbitEnabledProtocols;
		public int dwMinimumCipherStrength;
		public int dwMaximumCipherStrength;
		public int dwSessionLifespan;
		public int dwFlags;
		public int dwCredFormat;

		public SChannelCred(int version)
			: this()
		{
			dwVersion = version;
		}

		public void DisposeMembers()
		{
			if (paCred != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(paCred);
				paCred = IntPtr.Zero;
			}
		}
	}
}
