using System.Collections;

namespace Expand.Net
{
    /// <summary>
    /// Invalid for an address that is a key of the black list.
    /// </summary>
    public class BlacklistValidator : ValidatorBase
    {
        private Hashtable blackList;

        protected override EmailValidationResult ValidateEmail(string emailToValidate)
        {
            if (this.blackList.ContainsKey(emailToValidate))
            {
                return EmailValidationResult.Invalid;
            }

            return EmailValidationResult.BlacklistOk;
        }

        public BlacklistValidator(ValidatorBase next, Hashtable blackList) : base(next)
        {
            this.blackList = blackList;
        }
    }
}
