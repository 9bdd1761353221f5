/*
 * Serializable MailClientError subclass for IMAP4 failures. It pairs message text constants with
 * negative numeric codes, and both constructors pass the message and code straight to the base
 * class.
 */
using System;

namespace Expand.Net
{
    [ Serializable ]
    public class Imap4Error : MailClientError
    {
        public const string MailboxNameInvalid      = "Mailbox name is invalid, it must not be empty or begin with mailbox separator";
        public const string ArgumentInvalid         = "Function arguments are invalid";
        public const string MailMessageNoInvalid    = "Message number is invalid, must be greater than 0";
        public const string MailMessageUidInvalid   = "Message UID is invalid, must be numeric and greater than 0";
        public const string ConnectionStateInvalid  = "The command is not valid in this state";

        /// <summary>
        /// Each code pairs with the message constant of the same prefix, running from -200 to -204
        /// in declaration order.
        /// </summary>
        public const int    MailboxNameInvalidCode  = -200;
        public const int    ArgumentInvalidCode     = -201;
        public const int    MailMessageNoInvalidCode= -202;
        public const int    MailMessageUidInvalidCode= -203;
        public const int    ConnectionStateInvalidCode = -204;

 
        public Imap4Error( string message, int errorCode ) : base( message, errorCode )
        {
        }


        /// <summary>
        /// Use this overload to keep the underlying exception as the cause alongside the IMAP4
        /// message and code.
        /// </summary>
        public Imap4Error( string message, int errorCode, Exception exception ) : base( message, errorCode, exception )
        {
        }
    }
}
