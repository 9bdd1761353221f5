/*
 * Combinable flags, each naming one certificate check to skip; None skips none.
 */
using System;

namespace Expand.Net.Sspi
{
	[Flags]
	public enum CertificateVerifyFlags : long
	{
		None = 0x00,
		IgnoreRevocation = 0x00000080,
		IgnoreUnknownAuthority = 0x00000100,
		IgnoreWrongUsage = 0x00000200,
		IgnoreCommonNameInvalid = 0x00001000,
		IgnoreDateInvalid = 0x00002000
	}
}
