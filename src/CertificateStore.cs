using System;
using System.Globalization;
using Expand.Net.CryptApi;

namespace Expand.Net
{
    /// <summary>
    /// A certificate store of the current user, opened by name ("MY", "addressbook", ...), and the
    /// certificates imported from messages, which are held in memory only and dropped by Close.
    /// No store is opened before a caller opens one or looks a certificate up.
    /// </summary>
    public class CertificateStore : IDisposable
    {
        private string storeName;
        private IntPtr systemStore;
        private IntPtr importStore;

        private static void CloseStore(ref IntPtr store)
        {
            if (store != IntPtr.Zero)
            {
                CryptWin32.CertCloseStore(store, 0);
                store = IntPtr.Zero;
            }
        }

        private static Certificate FindByEmail(IntPtr store, string email)
        {
            IntPtr context = IntPtr.Zero;
            // Each enumeration step frees the previous context, so only a match leaves one open.
            while ((context = CryptWin32.CertEnumCertificatesInStore(store, context)) != IntPtr.Zero)
            {
                Certificate certificate = new Certificate(context);
                if (String.Compare(certificate.Email, email, true, CultureInfo.InvariantCulture) == 0)
                {
                    CryptWin32.CertFreeCertificateContext(context);
                    return certificate;
                }
                certificate.Dispose();
            }
            return null;
        }

        private void OpenSystemStore()
        {
            this.systemStore = CryptWin32.CertOpenStore(X509.CERT_STORE_PROV_SYSTEM, 0, IntPtr.Zero,
                (int)CertificateStoreLocation.CurrentUser, this.storeName);
            if (this.systemStore == IntPtr.Zero)
            {
                throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
            }
        }

        public CertificateStore()
        {
        }

        ~CertificateStore()
        {
            Close();
        }

        /// <summary>
        /// Closes what is open and opens the system store storeName.
        /// </summary>
        public void Open(string storeName)
        {
            Close();
            this.storeName = storeName;
            OpenSystemStore();
        }

        /// <summary>
        /// Closes the system store and drops the imported certificates.
        /// </summary>
        public void Close()
        {
            CloseStore(ref this.systemStore);
            CloseStore(ref this.importStore);
        }

        /// <summary>
        /// Returns the first certificate issued to email (see Certificate.Email), searching the
        /// imported certificates first and then the system store StoreName, which is opened if it
        /// is not yet. Throws a CryptError when none is found.
        /// </summary>
        public Certificate CertificateByEmail(string email)
        {
            Certificate result = null;
            if (this.importStore != IntPtr.Zero)
            {
                result = FindByEmail(this.importStore, email);
            }
            if (result == null && StringUtils.IsNotEmpty(this.storeName))
            {
                if (this.systemStore == IntPtr.Zero)
                {
                    OpenSystemStore();
                }
                result = FindByEmail(this.systemStore, email);
            }
            if (result == null)
            {
                throw new CryptError("The specified certificate not found", CryptApi.CryptError.CRYPT_E_NOT_FOUND);
            }
            return result;
        }

        /// <summary>
        /// Adds the certificates a PKCS #7 signed message carries to the imported certificates. A
        /// message that is not signed, such as enveloped data, carries none and adds nothing.
        /// </summary>
        public void ImportFromMessage(CryptData pkcs7)
        {
            IntPtr messageStore = CryptWin32.CryptGetMessageCertificates(
                CryptData.ANS1_ENCODING_TYPE, IntPtr.Zero, 0, pkcs7.Data, pkcs7.DataSize);
            if (messageStore == IntPtr.Zero)
            {
                return;
            }
            try
            {
                if (this.importStore == IntPtr.Zero)
                {
                    this.importStore = CryptWin32.CertOpenStore(X509.CERT_STORE_PROV_MEMORY, 0, IntPtr.Zero, 0, IntPtr.Zero);
                    if (this.importStore == IntPtr.Zero)
                    {
                        throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
                    }
                }
                IntPtr context = IntPtr.Zero;
                while ((context = CryptWin32.CertEnumCertificatesInStore(messageStore, context)) != IntPtr.Zero)
                {
                    CryptWin32.CertAddCertificateContextToStore(
                        this.importStore, context, X509.CERT_STORE_ADD_USE_EXISTING, IntPtr.Zero);
                }
            }
            finally
            {
                CryptWin32.CertCloseStore(messageStore, 0);
            }
        }

        /// <summary>
        /// The system store CertificateByEmail opens when nothing is open.
        /// </summary>
        public string StoreName
        {
            get
            {
                return storeName;
            }
            set
            {
                storeName = value;
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
