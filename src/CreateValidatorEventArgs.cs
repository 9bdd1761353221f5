using System;

namespace Expand.Net
{
    /// <summary>
    /// Provides data for the CreateValidator event. A handler that sets Validator replaces the
    /// built-in chain for this address.
    /// </summary>
    public class CreateValidatorEventArgs : EventArgs
    {
        private string email;
        private EmailValidationLevel validationLevel;
        private ValidatorBase validator;

        public CreateValidatorEventArgs(string email, EmailValidationLevel validationLevel)
        {
            this.email = email;
            this.validationLevel = validationLevel;
            this.validator = null;
        }

        public string Email
        {
            get{ return this.email; }
        }

        public EmailValidationLevel ValidationLevel
        {
            get{ return this.validationLevel; }
        }

        public ValidatorBase Validator
        {
            get{ return this.validator; }
            set{ this.validator = value; }
        }
    }
}
