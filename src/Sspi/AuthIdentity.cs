using System;
using System.Runtime.InteropServices;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The native SEC_WINNT_AUTH_IDENTITY: explicit credentials for NTLM. A user given as
	/// "DOMAIN\user" is split into its domain and user name.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct AuthIdentity
	{
		private const int SEC_WINNT_AUTH_IDENTITY_ANSI = 1;
		private const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

		public string User;
		public int UserLength;
		public string Domain;
		public int DomainLength;
		public string Password;
		public int PasswordLength;
		public int Flags;

		public AuthIdentity(string user, string password)
		{
			Domain = null;
			User = user;
			int pos = user.IndexOf('\\');
			if (pos > -1)
			{
				Domain = user.Substring(0, pos);
				User = user.Substring(pos + 1);
			}
			Password = password;
			UserLength = User.Length;
			DomainLength = Domain == null ? 0 : Domain.Length;
			PasswordLength = password == null ? 0 : password.Length;
			// CharSet.Auto passes the strings as ANSI on Windows 9x and as Unicode on NT.
			Flags = Marshal.SystemDefaultCharSize == 1 ? SEC_WINNT_AUTH_IDENTITY_ANSI : SEC_WINNT_AUTH_IDENTITY_UNICODE;
		}
	}
}
