namespace Expand.Net
{
	/// <summary>
	/// Specifies the result of validating an Email address.
	/// </summary>
	public enum EmailValidationResult
	{
		/// <summary>
		/// The Email address is invalid.
		/// </summary>
		Invalid,

		/// <summary>
		/// Blacklist OK.
		/// </summary>
		BlacklistOk,

		/// <summary>
		/// Syntax OK.
		/// </summary>
		SyntaxOk,

		/// <summary>
		/// Domain OK.
		/// </summary>
		DomainOk,

		/// <summary>
		/// SMTP OK.
		/// </summary>
		SmtpOk,

		/// <summary>
		/// Mailbox OK.
		/// </summary>
		MailboxOk
	}
}
