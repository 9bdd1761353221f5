/*
 * Names a certificate's private key: the container and provider as Unicode strings, the provider
 * type, flags, any provider parameters, and dwKeySpec, which says which key in the container.
 */
using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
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
}
