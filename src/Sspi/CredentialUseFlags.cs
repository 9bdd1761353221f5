/*
 * Credential direction flags; SECPKG_CRED_BOTH equals INBOUND ORed with OUTBOUND (1|2=3).
 */
using System;

namespace Expand.Net.Sspi
{
	[Flags]
	public enum CredentialUseFlags : long
	{
		SECPKG_CRED_INBOUND = 1,
		SECPKG_CRED_OUTBOUND = 2,
		SECPKG_CRED_BOTH = 3
	}
}
