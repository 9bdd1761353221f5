using System;

namespace Expand.Net
{
	///<summary>Defines an exception object used to report about mail client error</summary>
	[System.Serializable]
	public class MailClientError : TcpClientError
	{
		///<summary>Specifies the text of error message if the <link MailClientError.AuthMethodInvalidCode, AuthMethodInvalidCode> error condition occurs</summary>
		public const string AuthMethodInvalid = "Unable to logon to the server using Secure Password Authentication";
		///<summary>Specifies the error code of exception if a mail server unables to authenticate the client using secure password</summary>
		public const int AuthMethodInvalidCode = -400;
    
		///<summary>The only constructor that accepts an error message and error code</summary>
		///<param name="message">A string that specifies the error message string</param>
		///<param name="errorCode">An integer value that contains the error code of exception</param>
		protected MailClientError(string message, int errorCode) :
			base(message, errorCode){}

		///<summary>Another constructor that accepts an error message, error code, and causing exception</summary>
		///<param name="message">A string that specifies the error message string</param>
		///<param name="errorCode">An integer value that contains the error code</param>
		///<param name="exception">An Exception object that specifies the causing exception</param>
		protected MailClientError(string message, int errorCode, Exception exception) :
			base(message, errorCode, exception){}
	}
}
