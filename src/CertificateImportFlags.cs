using System;

namespace Expand.Net
{
    /// <summary>
    /// Specifies options that alter the key import process.
    /// </summary>
    [Flags()]
    public enum CertificateImportFlags
    {
        /// <summary>
        /// No special options.
        /// </summary>
        None = 0,

        /// <summary>
        /// Sets the flag to mark the private keys as exportable.
        /// </summary>
        MakeExportable = 0x1,

        /// <summary>
        /// Sets the flag to specify strong key protection.
        /// </summary>
        StrongProtection = 0x2,

        /// <summary>
        /// Persists the keys in the local computer store, instead of 
        /// the current user store.
        /// </summary>
        MachineKeyset = 0x20,

        /// <summary>
        /// Persists the keys in the current user store. This is the default and 
        /// therefore redundant.
        /// </summary>
        UserKeyset = 4096
    }
}
