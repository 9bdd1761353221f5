using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	/// <summary>
	/// The native CERT_CHAIN_POLICY_PARA. The constructor copies the policy's extra data to native
	/// memory (pvExtraPolicyPara), which DisposeMembers frees.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_CHAIN_POLICY_PARA
	{
		public int cbSize;
		public int dwFlags;
		public IntPtr pvExtraPolicyPara;

		public CERT_CHAIN_POLICY_PARA(int dwFlags, HTTPSPolicyCallbackData data)
		{
			cbSize = Marshal.SizeOf(typeof(CERT_CHAIN_POLICY_PARA));
			this.dwFlags = dwFlags;
			pvExtraPolicyPara = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(HTTPSPolicyCallbackData)));
			Marshal.StructureToPtr(data, pvExtraPolicyPara, false);
		}

		public void DisposeMembers()
		{
			if (pvExtraPolicyPara != IntPtr.Zero)
			{
				Marshal.DestroyStructure(pvExtraPolicyPara, typeof(HTTPSPolicyCallbackData));
				Marshal.FreeHGlobal(pvExtraPolicyPara);
				pvExtraPolicyPara = IntPtr.Zero;
			}
		}
	}
}
