using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// One entry of the array EnumerateSecurityPackages returns; CharSet.Auto matches the ANSI
	/// entry point on Windows 9x and the Unicode one on NT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	internal struct SecPkgInfo
	{
		public int fCapabilities;
		public short wVersion;
		public short wRPCID;
		public int cbMaxToken;
		public string Name;
		public string Comment;
	}
}
