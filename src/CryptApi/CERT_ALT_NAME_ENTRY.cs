using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	/// <summary>
	/// The native CERT_ALT_NAME_ENTRY read as an RFC 822 name. The union's largest member is a
	/// blob, so padding completes the entry to its native size (12 bytes in a 32-bit process, 24
	/// in a 64-bit one), which Marshal.SizeOf gives as the array stride.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct CERT_ALT_NAME_ENTRY
	{
		public int dwAltNameChoice;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string pwszRfc822Name;
		private IntPtr padding;
	}
}
