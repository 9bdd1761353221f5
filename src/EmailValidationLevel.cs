namespace Expand.Net
{
	/// <summary>
	/// Specifies which validation levels to use with the Email validator class.
	/// </summary>
	public enum EmailValidationLevel
	{
		/// <summary>
		/// Only search The Blocked Emails Advanced List (BEAL v2) database for the given Email address.
		/// </summary>
		Blacklist,

		/// <summary>
		/// Use Blacklist validation and than check which format the given Email address has.
		/// </summary>
		Syntax,

		/// <summary>
		/// Use Syntax validation and than check if the domain name exists.
		/// </summary>
		Domain,

		/// <summary>
		/// Use Domain validation and than check if the mail server of domain accepts a connection.
		/// </summary>
		Smtp,

		/// <summary>
		/// Use Smtp validation and than check if the mail server accepts the given Email address.
		/// </summary>
		Mailbox
	}
}
