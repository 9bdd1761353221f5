using System;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// Tells which SSPI entry points the system has: schannel.dll's ANSI ones on Windows 9x,
	/// security.dll's Unicode ones on Windows NT.
	/// </summary>
	internal sealed class OSVer
	{
		private OSVer()
		{
		}

		public static bool IsWin9x
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32Windows; }
		}

		public static bool IsWinNt
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}
	}
}
