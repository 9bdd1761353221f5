namespace Expand.Net
{
    /// <summary>
    /// Specifies the location of the certificate store.
    /// </summary>
    public enum CertificateStoreLocation
    {
        /// <summary>
        /// The current user's store.
        /// </summary>
        CurrentUser = 0x00010000,

        /// <summary>
        /// Local machine store.
        /// </summary>
        LocalMachine = 0x00020000,
    }
}
