namespace Expand.Net
{
    /// <summary>
    /// One stage of the e-mail validator chain. Each stage runs its own check first; Invalid stops
    /// the chain, otherwise the next stage decides the result, and the last stage's result is the
    /// chain's.
    /// </summary>
    public abstract class ValidatorBase
    {
        private ValidatorBase next;

        protected abstract EmailValidationResult ValidateEmail(string emailToValidate);

        protected ValidatorBase(ValidatorBase next)
        {
            this.next = next;
        }

        public EmailValidationResult Validate(string emailToValidate)
        {
            EmailValidationResult result = this.ValidateEmail(emailToValidate);
            if ((result == EmailValidationResult.Invalid) || (this.next == null))
            {
                return result;
            }

            return this.next.Validate(emailToValidate);
        }
    }
}
