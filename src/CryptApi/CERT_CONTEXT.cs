using System;
using System.Runtime.InteropServices;

namespace Expand.Net.CryptApi
{
	/// <summary>
	/// The native CERT_CONTEXT: the encoded certificate, its decoded CERT_INFO and the store it
	/// belongs to.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CERT_CONTEXT
	{
		public int dwCertEncodingType;
		public IntPtr pbCertEncoded;
		public int cbCertEncoded;
		public IntPtr pCertInfo;
		public IntPtr hCertStore;
	}
}
