namespace Expand.Net.Sspi
{
	/// <summary>
	/// Results of the TLS and NTLM classes. Success, TokenContinueNeeded, IncompleteMsg,
	/// CredentialNeeded, CompleteNeeded, CompleteAndContinue, ClosingNeeded and ReAuthNeeded carry
	/// the raw SSPI status they stand for, so a status code can be compared with them directly;
	/// the other members are the library's own states and errors.
	/// </summary>
	public enum SspiReturnCode
	{
		/// <summary>
		/// SEC_E_OK.
		/// </summary>
		OK = 0,
		Success = 0,
		/// <summary>
		/// SEC_I_CONTINUE_NEEDED.
		/// </summary>
		TokenContinueNeeded = 0x00090312,
		/// <summary>
		/// SEC_I_COMPLETE_NEEDED.
		/// </summary>
		CompleteNeeded = 0x00090313,
		/// <summary>
		/// SEC_I_COMPLETE_AND_CONTINUE.
		/// </summary>
		CompleteAndContinue = 0x00090314,
		/// <summary>
		/// SEC_I_CONTEXT_EXPIRED: the peer has shut the session down.
		/// </summary>
		ClosingNeeded = 0x00090317,
		/// <summary>
		/// SEC_I_INCOMPLETE_CREDENTIALS: the peer asks for a client certificate.
		/// </summary>
		CredentialNeeded = 0x00090320,
		/// <summary>
		/// SEC_I_RENEGOTIATE: the peer asks for a new handshake.
		/// </summary>
		ReAuthNeeded = 0x00090321,
		/// <summary>
		/// SEC_E_INCOMPLETE_MESSAGE.
		/// </summary>
		IncompleteMsg = unchecked((int)0x80090318),
		/// <summary>
		/// A handshake token is ready to be sent to the peer.
		/// </summary>
		AuthContinueNeeded = 1,
		/// <summary>
		/// The next data received is handshake input.
		/// </summary>
		AuthDataNeeded = 2,
		/// <summary>
		/// The handshake input received so far is incomplete.
		/// </summary>
		AuthMoreDataNeeded = 3,
		/// <summary>
		/// Application data followed the last handshake message and waits to be decrypted.
		/// </summary>
		EncodeNeeded = 4,
		/// <summary>
		/// The encrypted input ends in an incomplete record.
		/// </summary>
		MoreDataNeeded = 5,
		/// <summary>
		/// Data was decrypted, and the input ends in an incomplete record.
		/// </summary>
		ContinueAndMoreDataNeeded = 6,
		Error = -1,
		InternalError = -2,
		AcqCredFailed = -3,
		QueryAttributesFailed = -4,
		UnsupportedSecurityPackage = -5,
		CertChainFailed = -6
	}
}
