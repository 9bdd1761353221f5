namespace Expand.Net
{
    /// <summary>
    /// Specifies message encode methods.
    /// </summary>
    public enum EncodeMethod
    {
        /// <summary>
        /// No special encoding.
        /// </summary>
        None,

        /// <summary>
        /// QuotedPrintable encoding.
        /// </summary>
        QuotedPrintable,

        /// <summary>
        /// Base64 encoding.
        /// </summary>
        Base64,

        /// <summary>
        /// UUEncoding.
        /// </summary>
        UUEncode, 

        /// <summary>
        /// 8 bit encoding with UTF-8 headers.
        /// </summary>
        E8Bit
    }
}
