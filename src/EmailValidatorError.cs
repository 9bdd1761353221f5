using System;

namespace Expand.Net
{
    /// <summary>
    /// Thrown for a validator set up in a way it cannot run with.
    /// </summary>
    [Serializable]
    public class EmailValidatorError : Exception
    {
        public EmailValidatorError(string message) : base(message)
        {
        }
    }
}
