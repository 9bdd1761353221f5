namespace Expand.Net
{
    /// <summary>
    /// Specifies which authentication mode to use.
    /// </summary>
    public enum Imap4AuthMode
    {
        /// <summary>
        /// Use the IMAP LOGIN command.
        /// </summary>
        UseIMAPLogin,

        /// <summary>
        /// Use SASL.
        /// </summary>
        UseSASL,

        /// <summary>
        /// Use the IMAP LOGIN command or SASL.
        /// </summary>
        UseBoth
    }
}
