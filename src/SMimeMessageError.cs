using System;

namespace Expand.Net
{
	/// <summary>
	/// S/MIME message error.
	/// </summary>
	[Serializable]
	public class SMimeMessageError : MailMessageError
	{
		#region Constants

		/// <summary>
		/// The message is already signed.
		/// </summary>
		public const string MessageSigned = "The message is already signed";

		/// <summary>
		/// The message is not signed.
		/// </summary>
		public const string MessageNotSigned = "The message is not signed";

		/// <summary>
		/// The message is already encrypted. 
		/// </summary>
		public const string MessageEncrypted = "The message is already encrypted";

		/// <summary>
		/// The message is not encrypted.
		/// </summary>
		public const string MessageNotEncrypted = "The message is not encrypted";

		/// <summary>
		/// The message is already signed. 
		/// </summary>
		public const int MessageSignedCode = -2;

		/// <summary>
		/// The message is not signed.
		/// </summary>
		public const int MessageNotSignedCode = -3;

		/// <summary>
		/// The message is already encrypted.
		/// </summary>
		public const int MessageEncryptedCode = -4;

		/// <summary>
		/// The message is not encrypted.
		/// </summary>
		public const int MessageNotEncryptedCode = -5;

		#endregion

		/// <summary>
		/// Initializes a new instance of the <b>SMimeMessageError</b> class.
		/// </summary>
		/// <param name="message">A message that describes the exception.</param>
		/// <param name="errorCode">S/MIME message error code.</param>
		public SMimeMessageError(string message,int errorCode) : base(message,errorCode)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <b>SMimeMessageError</b> class.
		/// </summary>
		/// <param name="message">A message that describes the exception.</param>
		/// <param name="errorCode">S/MIME message error code.</param>
		/// <param name="exception">The exception that is the cause of the current exception, or a null reference if no inner exception is specified.</param>
		public SMimeMessageError(string message,int errorCode,Exception exception) : base(message,errorCode,exception)
		{
		}
	}
}
