namespace Expand.Net
{
    /// <summary>
    /// DomainOk when the address's domain has mail exchangers. Dns.MailServers is left filled, so
    /// a derived stage can go on to the servers.
    /// </summary>
    public class DomainValidator : ValidatorBase
    {
        private DnsQuery dns;

        protected override EmailValidationResult ValidateEmail(string emailToValidate)
        {
            try
            {
                if (this.Dns.ResolveMX(emailToValidate) != null)
                {
                    return EmailValidationResult.DomainOk;
                }
            }
            catch (SocketError)
            {
            }

            return EmailValidationResult.Invalid;
        }

        public DomainValidator(ValidatorBase next, DnsQuery dns) : base(next)
        {
            this.dns = dns;
        }

        public DnsQuery Dns
        {
            get{ return this.dns; }
        }
    }
}
