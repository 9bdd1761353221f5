using System;

namespace Expand.Net
{
	/// <summary>
	/// Methods are single bits so a server can offer several at once, for example UseLogin |
	/// UseCramMD5 = 0x03; None (zero) means no method is offered.
	/// </summary>
	[Flags]
	public enum ServerSaslFlags
	{
		/// <summary>
		/// No authentication.
		/// </summary>
		None = 0x00,
		/// <summary>
		/// Use LOGIN method.
		/// </summary>
		UseLogin = 0x01,
		/// <summary>
		/// Use CRAM-MD5 method.
		/// </summary>
		UseCramMD5 = 0x02,
		/// <summary>
		/// Use NTLM method.
		/// </summary>
		UseNTLM = 0x04
	}
}
