using System;

namespace Expand.Net.Sspi
{
	/// <summary>
	/// The ASC_REQ_* flags of AcceptSecurityContext, the server side of ClientContextReq.
	/// </summary>
	[Flags]
	internal enum ServerContextReq : long
	{
		ASC_REQ_MUTUAL_AUTH = 0x00000002,
		ASC_REQ_REPLAY_DETECT = 0x00000004,
		ASC_REQ_SEQUENCE_DETECT = 0x00000008,
		ASC_REQ_CONFIDENTIALITY = 0x00000010,
		ASC_REQ_ALLOCATE_MEMORY = 0x00000100,
		ASC_REQ_CONNECTION = 0x00000800,
		ASC_REQ_EXTENDED_ERROR = 0x00008000,
		ASC_REQ_STREAM = 0x00010000
	}
}
