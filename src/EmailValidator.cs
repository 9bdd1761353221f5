/*
 * Checks an email address with a chain of validators whose depth is set by
 * EmailValidator.ValidationLevel: blacklist, syntax, DNS domain, SMTP connection, or mailbox
 * acceptance. Validate gets a chain from GetValidator, which a CreateValidator handler may supply
 * instead, and calls the chain's head. SmtpValidator and MailboxValidator share the one client the
 * component owns. They point it at each mail server in turn and open and close it there, so the
 * component's TimeOut and HostName apply to every server. The component also owns its DnsQuery and
 * disposes both.
 */
using System.Collections;
using System.ComponentModel;
using System.Drawing;

namespace Expand.Net
{
    // ******************************
    //	  Email Validator Client
    // ******************************
    public abstract class EmailValidatorClient : CustomSmtp
    {
        /// <summary>
        /// Empty override, so opening adds no exchange here; MailboxValidator sends the greeting
        /// separately through Hello and ends with Quit.
        /// </summary>
        protected override void OpenSession()
        {

        }

        protected override void CloseSession()
        {

        }

        public EmailValidatorClient() : base()
        {
        }

        /// <summary>
        /// Sends a reset first, so state left by an earlier check on the same connection is
        /// dropped. Then it sends the sender and the one address as the only recipient. It returns
        /// nothing, and MailboxValidator counts a call that finishes without throwing as MailboxOk.
        /// </summary>
        public void ValidateMailbox(string emailFrom, string emailToValidate)
        {
            this.SendReset();
            this.SendMailFrom(emailFrom);
            this.SendRecipients(new string[] { emailToValidate });
        }

        public void Hello()
        {
            this.SendHelo();
        }

        public void Quit()
        {
            this.SendQuit();
        }
    }

    /// <summary>
    /// Adds nothing; it gives EmailValidator a concrete type to create from the abstract client.
    /// </summary>
    internal class EmailValidatorClientImpl : EmailValidatorClient
    {
        public EmailValidatorClientImpl(): base()
        {
        }
    }


    // ******************************
    //	  Smtp Validator
    // ******************************
    public class SmtpValidator : DomainValidator
    {
        private EmailValidatorClient client;

        /// <summary>
        /// A successful Open gives SmtpOk, and an SSPI or socket failure gives Invalid. Any other
        /// exception propagates. Close runs in every case, so the shared client is ready for the
        /// next server.
        /// </summary>
        protected virtual EmailValidationResult ValidateServer(string emailToValidate, string server)
        {
            try
            {
                this.Client.Server = server;
                this.Client.Open();
                return EmailValidationResult.SmtpOk;
            }
            catch (Net.Sspi.SspiError)
            {
                return EmailValidationResult.Invalid;
            }
            catch (SocketError)
            {
                return EmailValidationResult.Invalid;
            }
            finally
            {
                this.Client.Close();
            }
        }

        /// <summary>
        /// The domain check runs first and ends the call on Invalid. Mail servers are then tried in
        /// the order DnsQuery lists them, and the first non-Invalid answer wins. With servers A and
        /// B, if A refuses the connection and B opens, the result is B's SmtpOk. An empty list or
        /// failures on every server give Invalid.
        /// </summary>
        protected override EmailValidationResult ValidateEmail(string emailToValidate)
        {
            EmailValidationResult result = base.ValidateEmail(emailToValidate);
            if (result == EmailValidationResult.Invalid)
                return result;

            foreach (MailServerInfo server in this.Dns.MailServers)
            {
                result = this.ValidateServer(emailToValidate, server.Name);
                if (result != EmailValidationResult.Invalid)
                    return result;
            }

            return EmailValidationResult.Invalid;
        }

        public SmtpValidator(ValidatorBase next, DnsQuery dns, EmailValidatorClient client): base(next, dns)
        {
            this.client = client;
        }

        public EmailValidatorClient Client
        {
            get{ return this.client; }
        }
    }

    // ******************************
    //	  MailBox Validator
    // ******************************
    public class MailboxValidator : SmtpValidator
    {
        private string emailFrom;

        /// <summary>
        /// The result rises step by step: Invalid at the start, SmtpOk after Open, MailboxOk once
        /// ValidateMailbox returns. A socket or SSPI failure is swallowed and the last step reached
        /// is returned. So a server that connects but fails during Hello or the mailbox exchange
        /// gives SmtpOk, which still stops the server loop in ValidateEmail.
        /// </summary>
        protected override EmailValidationResult ValidateServer(string emailToValidate, string server)
        {
            EmailValidationResult result = EmailValidationResult.Invalid;

            try
            {
                this.Client.Server = server;
                this.Client.Open();

                result = EmailValidationResult.SmtpOk;
                this.Client.Hello();
                
                // Quit is sent even when the mailbox exchange throws, before the outer finally
                // closes the connection.
                try
                {
                    this.Client.ValidateMailbox(this.emailFrom, emailToValidate);
                    result = EmailValidationResult.MailboxOk;
                }
                finally
                {
                    this.Client.Quit();
                }
            }
            catch (Net.Sspi.SspiError)
            {
            }
            catch (SocketError)
            {
            }
            finally
            {
                this.Client.Close();
            }

            return result;
        }

        /// <summary>
        /// EmailValidator defaults EmailFrom to string.Empty. Choosing the Mailbox level without
        /// setting EmailFrom therefore makes this throw when GetValidator builds the chain.
        /// </summary>
        public MailboxValidator(ValidatorBase next, DnsQuery dns, EmailValidatorClient client, string emailFrom) : base(next, dns, client)
        {
            if (StringUtils.IsEmpty(emailFrom))
            {
                throw new EmailValidatorError("EmailFrom must not be empty");
            }

            this.emailFrom = emailFrom;
        }
    }

    // ******************************
    //	  Email Validator Component
    // ******************************
    [ToolboxBitmap(typeof(EmailValidator), "EmailValidator.bmp")]
    public class EmailValidator : Component
    {
        public const string DefaultSyntaxPattern = @"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*";

        static readonly object createValidator = new object(); 

        public event CreateValidatorEventHandler CreateValidator 
        { 
            add { this.Events.AddHandler(createValidator, value); } 
            remove { this.Events.RemoveHandler(createValidator, value); } 
        } 

        private EmailValidatorClient smtpClient;
        private DnsQuery dns;
        private EmailValidationLevel validationLevel;
        private string emailFrom;
        private string syntaxPattern;
        private string[] blackListStr;
        private Hashtable blackList;

        /// <summary>
        /// If a CreateValidator handler sets e.Validator, that validator replaces the built chain
        /// entirely. Otherwise the chain is built inside out: each constructor gets the previously
        /// built validator as its next. The BlacklistValidator made last is therefore the head,
        /// with the syntax check and then the domain, SMTP or mailbox check behind it.
        /// </summary>
        private ValidatorBase GetValidator(string email)
        {
            CreateValidatorEventArgs e = new CreateValidatorEventArgs(email, this.ValidationLevel);
            this.OnCreateValidator(e);

            if (e.Validator != null)
            {
                return e.Validator;
            }

            ValidatorBase validator = null;

            switch (this.ValidationLevel)
            {
                case EmailValidationLevel.Blacklist:
                    validator = new BlacklistValidator(validator, this.blackList);
                    break;
                case EmailValidationLevel.Syntax:
                    validator = new SyntaxValidator(validator, this.SyntaxPattern);
                    validator = new BlacklistValidator(validator, this.blackList);
                    break;
                case EmailValidationLevel.Domain:
                    validator = new DomainValidator(validator, this.Dns);
                    validator = new SyntaxValidator(validator, this.SyntaxPattern);
                    validator = new BlacklistValidator(validator, this.blackList);
                    break;
                case EmailValidationLevel.Smtp:
                    validator = new SmtpValidator(validator, this.Dns, this.SmtpClient);
                    validator = new SyntaxValidator(validator, this.SyntaxPattern);
                    validator = new BlacklistValidator(validator, this.blackList);
                    break;
                case EmailValidationLevel.Mailbox:
                    validator = new MailboxValidator(validator, this.Dns, this.SmtpClient, this.EmailFrom);
                    validator = new SyntaxValidator(validator, this.SyntaxPattern);
                    validator = new BlacklistValidator(validator, this.blackList);
                    break;
                default:
                    break;
            }

            return validator;
        }

        protected virtual void OnCreateValidator(CreateValidatorEventArgs e)
        {
            CreateValidatorEventHandler handler = (CreateValidatorEventHandler)this.Events[createValidator]; 
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// The owned client and DnsQuery are released only on explicit disposal. Each is set to
        /// null, so a second Dispose skips them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.smtpClient != null)
                {
                    this.smtpClient.Dispose();
                    this.smtpClient = null;
                }

                if (this.dns != null)
                {
                    this.dns.Dispose();
                    this.dns = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// These defaults match the DefaultValue attributes below: Smtp level, empty sender, the
        /// built-in pattern and an empty blacklist.
        /// </summary>
        public EmailValidator(): base()
        {
            this.blackList = new Hashtable();
            this.dns = new DnsQuery();
            this.smtpClient = new EmailValidatorClientImpl();
            this.validationLevel = EmailValidationLevel.Smtp;
            this.emailFrom = string.Empty;
            this.syntaxPattern = DefaultSyntaxPattern;
        }

        public EmailValidationResult Validate(string email)
        {
            return this.GetValidator(email).Validate(email); 
        }

        [Browsable(false)]
        public DnsQuery Dns
        {
            get{ return this.dns; }
        }

        [Browsable(false)]
        public EmailValidatorClient SmtpClient
        {
            get{ return this.smtpClient; }
        }

        [DefaultValue(EmailValidationLevel.Smtp)]
        public EmailValidationLevel ValidationLevel
        {
            get{ return this.validationLevel; }
            set{ this.validationLevel = value; }
        }

        [DefaultValue("")]
        public string DnsServer
        {
            get{ return this.dns.Server; }
            set{ this.dns.Server = value; }
        }

        [DefaultValue(60000)]
        public int TimeOut
        {
            get{ return this.smtpClient.TimeOut; }
            set{ this.smtpClient.TimeOut = value; }
        }	
		
        [DefaultValue("")]
        public string HostName
        {
            get{ return this.smtpClient.HostName; }
            set{ this.smtpClient.HostName = value; }
        }	
		
        [DefaultValue("")]
        public string EmailFrom
        {
            get{ return this.emailFrom; }
            set{ this.emailFrom = value; }
        }

        [DefaultValue(DefaultSyntaxPattern)]
        public string SyntaxPattern 
        {
            get{ return this.syntaxPattern; }
            set{ this.syntaxPattern = value; }
        }

        /// <summary>
        /// The setter keeps the array as given and rebuilds the table keyed by address that
        /// BlacklistValidator receives. A repeated address makes Hashtable.Add throw
        /// ArgumentException after the table was cleared. The table then holds only the entries
        /// before the repeat, while the getter already returns the new array.
        /// </summary>
        [DefaultValue(null)]
        public string[] BlackList
        {
            get{ return this.blackListStr; }
            set
            {
                this.blackListStr = value;

                this.blackList.Clear();

                if (this.blackListStr != null)
                {
                    foreach (string mail in this.blackListStr)
                    {
                        this.blackList.Add(mail, mail);
                    }
                }
                
            }
        }
    }
}
