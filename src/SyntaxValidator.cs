using System.Text.RegularExpressions;

namespace Expand.Net
{
    /// <summary>
    /// SyntaxOk when the pattern matches the whole address, so text around a well-formed address
    /// does not pass.
    /// </summary>
    public class SyntaxValidator : ValidatorBase
    {
        private string pattern;

        protected override EmailValidationResult ValidateEmail(string emailToValidate)
        {
            Match match = Regex.Match(emailToValidate, this.pattern);
            if (match.Success && (match.Length == emailToValidate.Length))
            {
                return EmailValidationResult.SyntaxOk;
            }

            return EmailValidationResult.Invalid;
        }

        public SyntaxValidator(ValidatorBase next, string pattern) : base(next)
        {
            this.pattern = pattern;
        }
    }
}
