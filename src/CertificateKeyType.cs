namespace Expand.Net
{
    /// <summary>
    /// Specifies the key pair type of the certificate.
    /// </summary>
    public enum CertificateKeyType
    {
        /// <summary>
        /// Key exchange.
        /// </summary>
        KeyExchange = 1,

        /// <summary>
        /// Signature.
        /// </summary>
        Signature = 2
    }
}
