/*
 * Wraps a native Windows CryptoAPI certificate context: it exposes the certificate's decoded
 * fields and signs, verifies, encrypts and decrypts CryptData buffers as PKCS#7 messages. Each
 * constructor takes its own duplicated context reference and then calls GetCertInfo, which decodes
 * names, email, serial, validity, usages, algorithms, subject and key container into fields; the
 * read-only properties return those fields from then on. Most native calls run twice: a first call
 * with a null output reports the size, a CryptData of that size is allocated, and a second call
 * fills it. Failures surface as CryptError built from the last Win32 error. CertificateList passes
 * groups of certificates into the signing and encryption calls, and CertificateEnhancedUsage
 * supplies the OIDs that the Is* properties test.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections;
using System.Text;
using System.Globalization;
using Expand.Net.CryptApi;

namespace Expand.Net
{
    /// <summary>
    /// A class containing strings defined as having enhanced usage
    /// </summary>
    public class CertificateEnhancedUsage 
    {
        /// <summary>
        /// The private constructor prevents instances, so the class serves only as a holder for the
        /// constants below.
        /// </summary>
        private CertificateEnhancedUsage()
        {}
        /// <summary>
        /// The shared arc that the next four PKIX constants extend with the suffixes .1 to .4.
        /// </summary>
        public const string OID_PKIX_KP = "1.3.6.1.5.5.7.3";
        /// <summary>
        /// Only this constant and the next three are tested by the Is* properties of Certificate.
        /// </summary>
        public const string OID_PKIX_KP_SERVER_AUTH = "1.3.6.1.5.5.7.3.1";
        public const string OID_PKIX_KP_CLIENT_AUTH = "1.3.6.1.5.5.7.3.2";
        public const string OID_PKIX_KP_CODE_SIGNING = "1.3.6.1.5.5.7.3.3";
        public const string OID_PKIX_KP_EMAIL_PROTECTION = "1.3.6.1.5.5.7.3.4";
        public const string OID_KP_CTL_USAGE_SIGNING = "1.3.6.1.4.1.311.10.3.1";
        public const string OID_KP_TIME_STAMP_SIGNING = "1.3.6.1.4.1.311.10.3.2";
    }

    /// <summary>
    /// The Certificate class represents an encapsulation of the Windows X509
    /// Certificate 
    /// </summary>
    public class Certificate : IDisposable
    {
        #region Private Methods

        /// <summary>
        /// Passed as the name type to CertGetNameStringW by GetCertInfo, for both the subject and
        /// the issuer display names.
        /// </summary>
        private const int CERT_NAME_SIMPLE_DISPLAY_TYPE = 4;
        /// <summary>
        /// Disposition used by Decrypt when it adds this certificate to its freshly opened, empty
        /// memory store.
        /// </summary>
        private const int CERT_STORE_ADD_NEW = 1;
        /// <summary>
        /// Formatting flags passed unchanged to both CertNameToStrW calls in GetSubjectString.
        /// </summary>
        private const int SUBJECT_NAME_STR_FLAGS = 0x20000003;

        /// <summary>
        /// Native context reference owned by this instance; Dispose frees it and sets it to
        /// IntPtr.Zero, and every native call below passes it.
        /// </summary>
        private IntPtr certContext;
        /// <summary>
        /// This field and all the following ones are filled once by GetCertInfo during
        /// construction; only the Usage and FriendlyName setters change them afterwards.
        /// </summary>
        private string issuedTo;
        private string email;
        private string issuedBy;
        private DateTime validTo;
        private DateTime validFrom;
        private string serialNumber;
        private string friendlyName;
        /// <summary>
        /// Stays null when the certificate has no enhanced key usage, and CheckUsage treats null as
        /// permitting every usage.
        /// </summary>
        private string[] usage;
        /// <summary>
        /// Keeps its default value when the certificate's dwVersion falls outside 0 to 2.
        /// </summary>
        private CertificateVersion version;
        private string signatureAlgorithm;
        private string signatureAlgorithmName;
        private string publicKeyAlgorithm;
        private string publicKeyAlgorithmName;
        private string subject;
        /// <summary>
        /// Holds the key container name, not key material, as read by GetPrivateKey.
        /// </summary>
        private string privateKey;

        /// <summary>
        /// Signer lookup callback for the verify methods. It ignores the signer id and the message
        /// store and always returns a fresh duplicate of pvGetArg, which both verify methods set to
        /// this certificate's context. Verification is therefore always checked against this
        /// certificate, and the duplicate gives the API its own reference.
        /// </summary>
        private static IntPtr GetSignerCertificate(
            IntPtr pvGetArg, 
            int dwCertEncodingType,
            IntPtr pSignerId,
            IntPtr hMsgCertStore)
        {
            return CryptWin32.CertDuplicateCertificateContext(pvGetArg);
        }

        /// <summary>
        /// Looks up the display name that the system registers for an OID given as ASCII bytes. If
        /// no entry is found, it returns the OID text itself, so an unknown algorithm still yields
        /// a non-empty name.
        /// </summary>
        private string GetOidInfo(byte[] oid)
        {
            // CryptFindOIDInfo reads the OID as a NUL-terminated string.
            byte[] key = new byte[oid.Length + 1];
            // The array is one byte longer than the OID and new arrays are zero-filled, so the
            // copy leaves a terminating zero in the last byte.
            oid.CopyTo(key, 0);
            IntPtr pOidInfo = CryptWin32.CryptFindOIDInfo((int)OidInfoFlags.CRYPT_OID_INFO_OID_KEY, key, 0);

            if (pOidInfo != IntPtr.Zero)
            {
                CRYPT_OID_INFO oidInfo = (CRYPT_OID_INFO)Marshal.PtrToStructure(
                    pOidInfo, typeof(CRYPT_OID_INFO));
                return oidInfo.pwszName;
            }
            else
            {
                return Translator.GetString(oid, "ASCII");
            }
        }

        /// <summary>
        /// Decodes the subject into a CERT_NAME_INFO and returns the first attribute value whose
        /// OID contains PKIOID.RSA_emailAddr. If decoding fails or no such attribute exists, it
        /// returns an empty string, and GetCertInfo then falls back to the alternative name.
        /// </summary>
        private string GetEmailFromSubject()
        {
            string email = String.Empty;
            int dataLen = 0;
            CERT_INFO certInfo;

            certInfo = (CERT_INFO)Marshal.PtrToStructure(Context.pCertInfo, typeof(CERT_INFO));
            // First pass with a null output only reports the buffer size in dataLen; if it fails,
            // the method returns an empty string.
            if (CryptWin32.CryptDecodeObject(CryptData.ANS1_ENCODING_TYPE,
                (IntPtr)PKIOID.X509_NAME,
                certInfo.Subject.pbData,
                certInfo.Subject.cbData,
                0,
                IntPtr.Zero,
                ref dataLen))
            {
                using (CryptData data = new CryptData(dataLen))
                {
                    CryptWin32.CryptDecodeObject(CryptData.ANS1_ENCODING_TYPE,
                        (IntPtr)PKIOID.X509_NAME,
                        certInfo.Subject.pbData,
                        certInfo.Subject.cbData,
                        0,
                        data.Data,
                        ref dataLen);
                    // The decoded buffer begins with a CERT_NAME_INFO whose rgRDN points back into
                    // the same buffer, so every read below must happen inside this using block
                    // before the buffer is released.
                    CERT_NAME_INFO nameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(data.Data, typeof(CERT_NAME_INFO));
                    for (int ivRDN = 0; ivRDN < nameInfo.cRDN; ivRDN++)
                    {
                        // RDNs form a packed native array, so entry i sits at rgRDN plus i times
                        // the struct size; with a 16-byte struct, entry 2 starts 32 bytes in.
                        CERT_RDN RDN = (CERT_RDN)Marshal.PtrToStructure(
                            (IntPtr)((long)nameInfo.rgRDN + (ivRDN * Marshal.SizeOf(typeof(CERT_RDN)))), typeof(CERT_RDN));
                        for (int ivRDNAttr = 0; ivRDNAttr < RDN.cRDNAttr; ivRDNAttr++)
                        {
                            CERT_RDN_ATTR RDNAttr = (CERT_RDN_ATTR)Marshal.PtrToStructure(
                                (IntPtr)((long)RDN.rgRDNAttr + (ivRDNAttr * Marshal.SizeOf(typeof(CERT_RDN_ATTR)))), typeof(CERT_RDN_ATTR));
                            // The match lowercases the attribute OID and then searches it for the
                            // constant as a substring, instead of testing exact equality.
                            if (RDNAttr.pszObjId.ToLower(CultureInfo.InvariantCulture).IndexOf(PKIOID.RSA_emailAddr) > -1)
                            {
                                // The value bytes are read as an ANSI string up to the first zero
                                // byte.
                                email = Marshal.PtrToStringAnsi(RDNAttr.Value.pbData);
                                break;
                            }
                        }
                        // The inner break leaves only the attribute loop, so this check stops the
                        // RDN loop as soon as an address is found.
                        if (email.Length > 0)
                        {
                            break;
                        }
                    }
                }
            }
            return email;
        }

        /// <summary>
        /// Finds the subject alternative name extension, decodes it and returns the first RFC 822
        /// name entry. It returns an empty string when the extension is missing, decoding fails or
        /// no entry has that type.
        /// </summary>
        private string GetEmailFromAltSubject()
        {
            string email = String.Empty;
            CERT_INFO certInfo;
            IntPtr pExt;
            CERT_EXTENSION certExt;
            int dataLen = 0, ivEntry;

            certInfo = (CERT_INFO)Marshal.PtrToStructure(Context.pCertInfo, typeof(CERT_INFO));
            pExt = CryptWin32.CertFindExtension(CryptApi.OID.SUBJECT_ALT_NAME2, 
                certInfo.cExtension, 
                certInfo.rgExtension);
            if (pExt != IntPtr.Zero)
            {
                certExt = (CERT_EXTENSION)Marshal.PtrToStructure(pExt, typeof(CERT_EXTENSION));
                if (CryptWin32.CryptDecodeObject(
                    CryptData.ANS1_ENCODING_TYPE,
                    CryptApi.OID.SUBJECT_ALT_NAME2,
                    certExt.Value.pbData,
                    certExt.Value.cbData,
                    0,
                    IntPtr.Zero,
                    ref dataLen))
                {
                    using (CryptData data = new CryptData(dataLen))
                    {
                        CryptWin32.CryptDecodeObject(
                            CryptData.ANS1_ENCODING_TYPE,
                            CryptApi.OID.SUBJECT_ALT_NAME2,
                            certExt.Value.pbData,
                            certExt.Value.cbData,
                            0,
                            data.Data,
                            ref dataLen);

                        CERT_ALT_NAME_INFO altNameInfo = (CERT_ALT_NAME_INFO)Marshal.PtrToStructure(
                            data.Data, typeof(CERT_ALT_NAME_INFO));
                        for (ivEntry = 0; ivEntry < altNameInfo.cAltEntry; ivEntry++)
                        {
                            IntPtr pAltEntry = (IntPtr)((long)altNameInfo.rgAltEntry + 
                                (ivEntry * Marshal.SizeOf(typeof(CERT_ALT_NAME_ENTRY))));
                            // The first Int32 of each entry is its name choice, so the type is
                            // checked before the whole entry is marshalled; the entry's union is
                            // read as an RFC 822 string only when it really holds one.
                            if (Marshal.ReadInt32(pAltEntry) == (int)CryptApi.CERT_ALT_NAME.RFC822_NAME)
                            {
                                CERT_ALT_NAME_ENTRY altNameEntry = (CERT_ALT_NAME_ENTRY)Marshal.PtrToStructure(
                                    pAltEntry, typeof(CERT_ALT_NAME_ENTRY));
                                email = altNameEntry.pwszRfc822Name;
                                break;
                            }
                        }
                    }
                }
            }
            return email;
        }

        /// <summary>
        /// Returns true when the certificate lists no enhanced usages at all, because an empty or
        /// null list places no restriction. Otherwise it requires an exact, case-sensitive match of
        /// the OID in Usage.
        /// </summary>
        private bool CheckUsage(string oid)
        {
            if ((this.Usage == null) || (this.Usage.Length == 0))
            {
                return true;
            }
            else
            {
                return (Array.IndexOf(this.Usage, oid) > -1); 
            }
        }

        /// <summary>
        /// Reads a display name through CertGetNameStringW in two passes, for the subject by
        /// default or for the issuer when flags includes the issuer flag.
        /// </summary>
        private string GetDecodedName(int type, int flags)
        {
            StringBuilder sb = new StringBuilder(0);
            int cChars = CryptWin32.CertGetNameStringW(
                this.certContext,
                type,
                flags,
                IntPtr.Zero,
                sb,
                0);
            // The returned count includes the terminating null, so 1 means an empty name; for a
            // 5-letter name cChars is 6, and the StringBuilder is sized to 6 for the second call.
            if (cChars > 1)
            {
                sb.Capacity = cChars;
                CryptWin32.CertGetNameStringW(
                    this.certContext,
                    type,
                    flags,
                    IntPtr.Zero,
                    sb,
                    cChars);
                return sb.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Formats the subject distinguished name as text by calling CertNameToStrW twice with the
        /// same flags: first for the length, then to fill a char buffer.
        /// </summary>
        private string GetSubjectString()
        {
            CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(
                Context.pCertInfo,
                typeof(CERT_INFO));
            int len = CryptWin32.CertNameToStrW(Context.dwCertEncodingType,
                ref certInfo.Subject,
                SUBJECT_NAME_STR_FLAGS,
                IntPtr.Zero,
                0);
            if (len < 1)
            {
                return string.Empty;
            }
            else
            {
                char[] buffer = new char[len];
                len = CryptWin32.CertNameToStrW(
                    Context.dwCertEncodingType,
                    ref certInfo.Subject,
                    SUBJECT_NAME_STR_FLAGS,
                    buffer,
                    len);
                if (len < 1)
                {
                    return string.Empty;
                }
                else
                {
                    // The length reported includes the terminating null, so len - 1 characters are
                    // kept; a result of 12 yields an 11-character string.
                    return new string(buffer, 0, len - 1);
                }
            }
        }

        /// <summary>
        /// Returns the key container name from the key provider info property, or an empty string
        /// when the certificate has no such property. The struct is marshalled before the buffer is
        /// disposed, so its string is copied while the memory is still valid.
        /// </summary>
        private string GetPrivateKey()
        {
            string privateKey;
            int dataSize = 0;
            if (CryptWin32.CertGetCertificateContextProperty(
                this.ContextPtr, CryptApi.X509.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref dataSize))
            {
                using (CryptData data = new CryptData(dataSize))
                {
                    CryptWin32.CertGetCertificateContextProperty(
                        this.ContextPtr, CryptApi.X509.CERT_KEY_PROV_INFO_PROP_ID, data.Data, ref dataSize);
                    CRYPT_KEY_PROV_INFO keyProvInfo = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(
                        data.Data, typeof(CRYPT_KEY_PROV_INFO));
                    privateKey = keyProvInfo.pwszContainerName;
                }
            }
            else
            {
                return string.Empty;
            }
            return privateKey;
        }

        /// <summary>
        /// Reads the friendly name property as a Unicode string. It returns an empty string when
        /// the property is absent or its reported size is below 1.
        /// </summary>
        private string GetFriendlyName()
        {
            int requiredSize = 0;
            if (!CryptWin32.CertGetCertificateContextProperty(
                this.certContext, CryptApi.X509.CERT_FRIENDLY_NAME_PROP_ID, IntPtr.Zero, ref requiredSize))
            {
                return string.Empty;
            }
            else
            {
                if (requiredSize < 1)
                {
                    return string.Empty;
                }
                else
                {
                    // One extra byte is allocated beyond the reported size before the buffer is
                    // read as a null-terminated Unicode string.
                    using (CryptData data = new CryptData(requiredSize + 1))
                    {
                        CryptWin32.CertGetCertificateContextProperty(
                            this.certContext, CryptApi.X509.CERT_FRIENDLY_NAME_PROP_ID, data.Data, ref requiredSize);
                        return Marshal.PtrToStringUni(data.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the friendly name property as a null-terminated UTF-16 blob; a null name is
        /// stored as an empty string. It throws CryptError if the property cannot be set.
        /// </summary>
        private void SetFriendlyName(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }
            using (CryptData data = new CryptData())
            {
                byte[] bytes = Translator.GetBytes(name, "Unicode");
                // Two extra bytes hold the UTF-16 terminator: "Hi" encodes to 4 bytes, so 6 are
                // allocated and the zero Int16 is written at offset 4.
                data.Allocate(bytes.Length + 2);
                Marshal.Copy(bytes, 0, data.Data, bytes.Length);
                Marshal.WriteInt16(data.Data, bytes.Length, 0);

                CRYPT_DATA_BLOB dataBlob = new CRYPT_DATA_BLOB();
                dataBlob.cbData = data.DataSize;
                dataBlob.pbData = data.Data;
                
                if (!CryptWin32.CertSetCertificateContextProperty(
                    this.ContextPtr,
                    X509.CERT_FRIENDLY_NAME_PROP_ID,
                    0,
                    ref dataBlob))
                {
                    throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
                }
            }
        }

        /// <summary>
        /// Returns the certificate's enhanced key usage OIDs as strings. It returns null when the
        /// certificate has no usages or the list is empty, and throws CryptError for any other
        /// failure of the size query.
        /// </summary>
        private string[] GetUsageFlags()
        {
            int requiredSize = 0;
            if (!CryptWin32.CertGetEnhancedKeyUsage(
                this.ContextPtr,
                0,
                IntPtr.Zero,
                ref requiredSize) || requiredSize == 0)
            {
                // Only CRYPT_E_NOT_FOUND counts as having no usages; any other last error raises
                // CryptError.
                if (CryptWin32.GetLastError() == CryptApi.CryptError.CRYPT_E_NOT_FOUND)
                {
                    return null;
                }
                else
                {
                    throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
                }
            }
            using (CryptData data = new CryptData(requiredSize))
            {
                CryptWin32.CertGetEnhancedKeyUsage(
                    this.ContextPtr, 0, data.Data, ref requiredSize);
                CERT_ENHKEY_USAGE usage = (CERT_ENHKEY_USAGE)Marshal.PtrToStructure(data.Data, typeof(CERT_ENHKEY_USAGE));
                StringCollectionEx usages = new StringCollectionEx();
                for (int iv = 0; iv < usage.cUsageIdentifier; iv++)
                {
                    // rgpszUsageIdentifier is an array of pointers to ANSI strings, so entry iv is
                    // read at offset iv times the pointer size.
                    IntPtr pValue = Marshal.ReadIntPtr(
                        usage.rgpszUsageIdentifier, iv * IntPtr.Size);
                    usages.Add(Marshal.PtrToStringAnsi(pValue));
                }
                if (usages.Count > 0)
                {
                    return usages.ToArray();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Replaces the certificate's enhanced key usage with the given OIDs; a null array is sent
        /// as an empty list. It builds a native array of ANSI string pointers and throws CryptError
        /// if the set call fails.
        /// </summary>
        private void SetUsageFlags(string[] flags)
        {
            if (flags == null)
            {
                flags = new string[0];
            }
            CERT_ENHKEY_USAGE usage = new CERT_ENHKEY_USAGE();
            usage.cUsageIdentifier = flags.Length;
            using (CryptData data = new CryptData(flags.Length * IntPtr.Size))
            {
                usage.rgpszUsageIdentifier = data.Data;
                // Keeps every string allocation so the finally block can free it. Slots not yet
                // filled stay IntPtr.Zero, and FreeHGlobal treats that as a no-op, so a partial
                // loop is cleaned up correctly.
                IntPtr[] ptrs = new IntPtr[flags.Length];
                try
                {
                    for (int iv = 0; iv < flags.Length; iv++)
                    {
                        IntPtr ptr = Marshal.StringToHGlobalAnsi(flags[iv]);
                        ptrs[iv] = ptr;
                        Marshal.WriteIntPtr(usage.rgpszUsageIdentifier, iv*IntPtr.Size, ptr);
                    }
                    // The native array and strings must stay alive until this call returns, which
                    // is why both are released only afterwards.
                    if (!CryptWin32.CertSetEnhancedKeyUsage(this.ContextPtr, ref usage))
                    {
                        throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
                    }
                }
                finally
                {
                    for (int iv = 0; iv < ptrs.Length; iv++)
                    {
                        Marshal.FreeHGlobal(ptrs[iv]);
                    }
                }
            }
        }

        /// <summary>
        /// Renders a blob as uppercase hex, two digits per byte, walking from the last byte to the
        /// first. An empty blob or a null pointer gives an empty string.
        /// </summary>
        private string GetBinToHex(CRYPT_DATA_BLOB blob)
        {
            if ((blob.cbData == 0) || (blob.pbData == IntPtr.Zero))
            {
                return string.Empty;
            }
            else
            {
                string s = "";
                // Within the CertSerialNumber data blob, serial numbers are stored as an
                // an array of octets with the least significant byte first, so start with
                // the greatest index for output.
                for (int iv = blob.cbData - 1; iv >= 0; iv--)
                {
                    // For bytes {0x01, 0xAB} the loop reads index 1 first, giving "AB01".
                    byte b = Marshal.ReadByte(blob.pbData, iv);
                    s += b.ToString("X2", CultureInfo.InvariantCulture);
                }
                return s;
            }
        }

        /// <summary>
        /// Runs once from each constructor and fills every cached field from the native context.
        /// The properties then return these values without consulting the context again.
        /// </summary>
        private void GetCertInfo()
        {
            this.issuedTo = this.GetDecodedName(
                CERT_NAME_SIMPLE_DISPLAY_TYPE, 
                0);
            this.issuedBy = this.GetDecodedName(
                CERT_NAME_SIMPLE_DISPLAY_TYPE, 
                CryptApi.X509.CERT_NAME_ISSUER_FLAG);
            // The subject's email attribute is used first; the alternative name is read only when
            // the subject holds none.
            this.email = this.GetEmailFromSubject();
            if (StringUtils.IsEmpty(this.email))
            {
                this.email = this.GetEmailFromAltSubject();
            }
            CERT_INFO certInfo = 
                (CERT_INFO)Marshal.PtrToStructure(Context.pCertInfo, typeof(CERT_INFO));
            this.serialNumber = GetBinToHex(certInfo.SerialNumber);
            // NotBefore and NotAfter are converted as FILETIME values into local time by
            // DateTime.FromFileTime.
            this.validFrom = DateTime.FromFileTime(certInfo.NotBefore);
            this.validTo = DateTime.FromFileTime(certInfo.NotAfter);
            this.friendlyName = GetFriendlyName();
            this.usage = this.GetUsageFlags();
            if (certInfo.dwVersion >= 0 && certInfo.dwVersion <= 2)
            {
                this.version = (CertificateVersion)certInfo.dwVersion;
            }
            this.signatureAlgorithm = certInfo.SignatureAlgorithm.pszObjId;
            // The algorithm OID string is converted to ASCII bytes because GetOidInfo expects
            // bytes it can terminate with a zero.
            byte[] bOID = Translator.GetBytes(this.signatureAlgorithm, "ASCII");
            signatureAlgorithmName = GetOidInfo(bOID);
            this.publicKeyAlgorithm = certInfo.SubjectPublicKeyInfo.Algorithm.pszObjId;
            bOID = Translator.GetBytes(this.publicKeyAlgorithm, "ASCII");
            publicKeyAlgorithmName = GetOidInfo(bOID);
            this.subject = GetSubjectString();
            this.privateKey = GetPrivateKey();
        }

        #endregion

        /// <summary>
        /// Frees the context reference once and zeroes the field, so later calls through Dispose or
        /// the finalizer do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.certContext != IntPtr.Zero)
            {
                CryptWin32.CertFreeCertificateContext(this.certContext);
                certContext = IntPtr.Zero;
            }
        }

		/// <summary>
		/// Takes an extra reference on the given context, so the caller still owns and must free
		/// its own reference.
		/// </summary>
		public Certificate(IntPtr certContext)
		{
            this.certContext = CryptWin32.CertDuplicateCertificateContext(certContext);
            this.GetCertInfo();
		}

        /// <summary>
        /// Builds a context from encoded certificate bytes at the given pointer and length, then
        /// decodes its fields. It throws CryptError when no context results.
        /// </summary>
        public Certificate(IntPtr encoded, int length)
        {
            IntPtr created = CryptWin32.CertCreateCertificateContext(
                CryptData.ANS1_ENCODING_TYPE, encoded, length);
            this.certContext = CryptWin32.CertDuplicateCertificateContext(created);
            // The duplicate is the reference Dispose frees; the created one is released here.
            CryptWin32.CertFreeCertificateContext(created);
            if (this.certContext == IntPtr.Zero)
            {
                throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
            }
            else
            {
                this.GetCertInfo();
            }
        }

        ~Certificate()
        {
            Dispose(false);
        }

        /// <summary>
        /// Produces an independent instance with its own context reference and freshly decoded
        /// fields, so disposing one instance does not affect the other.
        /// </summary>
        public Certificate Clone()
        {
            return new Certificate(this.certContext);
        }

        /// <summary>
        /// Signs with only this certificate in the included set, because the empty list supplies no
        /// extra certificates.
        /// </summary>
        public CryptData Sign(CryptData data, bool detachedSignature, bool includeCertificate)
        {
            return this.Sign(data, detachedSignature, includeCertificate, new CertificateList(false));
        }

        /// <summary>
        /// Signs one data buffer with this certificate's key and returns the encoded message; a
        /// detached signature leaves the content out. When includeCertificate is set, this
        /// certificate and every certificate in the list are embedded. The caller owns the returned
        /// CryptData, and CryptError is thrown on failure.
        /// </summary>
        public CryptData Sign(
            CryptData data, 
            bool detachedSignature, 
            bool includeCertificate, 
            CertificateList certificates)
        {
            CRYPT_SIGN_MESSAGE_PARA signMessagePara = new CRYPT_SIGN_MESSAGE_PARA();
            signMessagePara.cbSize = Marshal.SizeOf(typeof(CRYPT_SIGN_MESSAGE_PARA));
            signMessagePara.dwMsgEncodingType = CryptData.ANS1_ENCODING_TYPE;
            signMessagePara.pSigningCert = this.certContext;
            // SHA-256 (RFC 5751 requires receiving agents to verify it).
            signMessagePara.HashAlgorithm.pszObjId = "2.16.840.1.101.3.4.2.1";
            signMessagePara.HashAlgorithm.Parameters.cbData = 0;
            signMessagePara.HashAlgorithm.Parameters.pbData = IntPtr.Zero;
            signMessagePara.pvHashAuxInfo = IntPtr.Zero;
            if (includeCertificate)
            {
                // Slot 0 holds the signer and the list follows, so a list of 2 certificates needs
                // 3 pointer slots.
                signMessagePara.rgpMsgCert = Marshal.AllocHGlobal(IntPtr.Size * (certificates.Count + 1));
                Marshal.WriteIntPtr(signMessagePara.rgpMsgCert, this.certContext);
                for (int iv = 0; iv < certificates.Count; iv++)
                {
                    Marshal.WriteIntPtr(signMessagePara.rgpMsgCert, (iv + 1) * IntPtr.Size, certificates[iv].ContextPtr);
                }
                signMessagePara.cMsgCert = certificates.Count + 1;
            }
            else
            {
                signMessagePara.cMsgCert = 0;
                // Leaving this zero lets the outer finally free it unconditionally, since
                // FreeHGlobal ignores IntPtr.Zero.
                signMessagePara.rgpMsgCert = IntPtr.Zero;
            }
            try
            {
                signMessagePara.cMsgCrl = 0;
                signMessagePara.rgpMsgCrl = IntPtr.Zero;
                signMessagePara.cAuthAttr = 0;
                signMessagePara.rgAuthAttr = IntPtr.Zero;
                signMessagePara.cUnauthAttr = 0;
                signMessagePara.rgUnauthAttr = IntPtr.Zero;
                signMessagePara.dwFlags = 0;
                signMessagePara.dwInnerContentType = 0;

                // CryptSignMessage takes parallel arrays of content pointers and sizes; here each
                // array has one element for the single buffer.
                IntPtr toBeSigned = Marshal.AllocHGlobal(IntPtr.Size);
                IntPtr toBeSignedSizes = Marshal.AllocHGlobal(IntPtr.Size);
                try
                {
                    Marshal.WriteIntPtr(toBeSigned, data.Data);
                    Marshal.WriteInt32(toBeSignedSizes, data.DataSize);

                    int sigSize = 0;
                    // First pass with a null output returns the required signature size in
                    // sigSize.
                    if (CryptWin32.CryptSignMessage(ref signMessagePara, detachedSignature, 1, toBeSigned, toBeSignedSizes, IntPtr.Zero, ref sigSize))
                    {
                        CryptData cdSignature = new CryptData(sigSize);
                        if (CryptWin32.CryptSignMessage(ref signMessagePara, detachedSignature, 1, toBeSigned, toBeSignedSizes, 
                            cdSignature.Data, ref sigSize))
                        {
                            // The second call may report a smaller size than the first, so the
                            // buffer is trimmed to the bytes actually written.
                            cdSignature.Reduce(sigSize);
                            return cdSignature;
                        }
                        else
                        {
                            cdSignature.Dispose();
                        }
                    }
                    throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
                }
                finally
                {
                    Marshal.FreeHGlobal(toBeSignedSizes);
                    Marshal.FreeHGlobal(toBeSigned);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(signMessagePara.rgpMsgCert);
            }
        }

        /// <summary>
        /// Verifies an attached-content signed message against this certificate, through
        /// GetSignerCertificate, and returns the extracted content as a new CryptData. It throws
        /// CryptError if either pass fails.
        /// </summary>
        public CryptData VerifyEnveloped(CryptData data)
        {
            CRYPT_VERIFY_MESSAGE_PARA verifyMessagePara = new CRYPT_VERIFY_MESSAGE_PARA();
            verifyMessagePara.cbSize = Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA));
            verifyMessagePara.dwMsgAndCertEncodingType = CryptData.ANS1_ENCODING_TYPE;
            verifyMessagePara.hCryptProv = IntPtr.Zero;
            // The signer callback always returns this certificate, so a message signed by any
            // other certificate is not checked against its real signer.
            verifyMessagePara.pfnGetSignerCertificate = new PFN_CRYPT_GET_SIGNER_CERTIFICATE(GetSignerCertificate);
            verifyMessagePara.pvGetArg = this.certContext;

            int dataLen = 0;
            if (CryptWin32.CryptVerifyMessageSignature(ref verifyMessagePara, 
                0, 
                data.Data, 
                data.DataSize, 
                IntPtr.Zero, 
                ref dataLen, 
                IntPtr.Zero))
            {
                CryptData cdData = new CryptData(dataLen);
                if (CryptWin32.CryptVerifyMessageSignature(ref verifyMessagePara,
                    0, 
                    data.Data, 
                    data.DataSize, 
                    cdData.Data, 
                    ref dataLen, 
                    IntPtr.Zero))
                {
                    cdData.Reduce(dataLen);
                    return cdData;
                }
                else
                {
                    cdData.Dispose();
                }
            }
            throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
        }

        /// <summary>
        /// Verifies a detached signature over one content buffer against this certificate. It
        /// returns normally on success and throws CryptError on failure.
        /// </summary>
        public void VerifyDetached(CryptData data, CryptData signature)
        {
            CRYPT_VERIFY_MESSAGE_PARA verifyMessagePara = new CRYPT_VERIFY_MESSAGE_PARA();
            verifyMessagePara.cbSize = Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA));
            verifyMessagePara.dwMsgAndCertEncodingType = CryptData.ANS1_ENCODING_TYPE;
            verifyMessagePara.hCryptProv = IntPtr.Zero;
            verifyMessagePara.pfnGetSignerCertificate = new PFN_CRYPT_GET_SIGNER_CERTIFICATE(GetSignerCertificate);
            verifyMessagePara.pvGetArg = this.certContext;

            using (CryptData cdPData = new CryptData(IntPtr.Size))
            {
                using (CryptData cdCount = new CryptData(IntPtr.Size))
                {
                    // Single-element pointer and size arrays describe the one content buffer to
                    // the detached verify call.
                    Marshal.WriteIntPtr(cdPData.Data, data.Data);
                    Marshal.WriteInt32(cdCount.Data, data.DataSize);
                    if (!CryptWin32.CryptVerifyDetachedMessageSignature(
                        ref verifyMessagePara,
                        0,
                        signature.Data,
                        signature.DataSize,
                        1,
                        cdPData.Data,
                        cdCount.Data,
                        IntPtr.Zero))
                    {
                        throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
                    } 
                }
            }
        }

        /// <summary>
        /// Decrypts an enveloped message using only this certificate, which must have an associated
        /// private key, and returns the plaintext as a new CryptData. It throws CryptError on
        /// failure.
        /// </summary>
        public CryptData Decrypt(CryptData data)
        {
            CRYPT_DECRYPT_MESSAGE_PARA decryptMessagePara = new CRYPT_DECRYPT_MESSAGE_PARA();
            decryptMessagePara.cbSize = Marshal.SizeOf(typeof(CRYPT_DECRYPT_MESSAGE_PARA));
            decryptMessagePara.dwMsgAndCertEncodingType = CryptData.ANS1_ENCODING_TYPE;
            decryptMessagePara.cCertStore = 1;
            // A temporary memory store holding just this certificate is the only store offered to
            // CryptDecryptMessage, so no other recipient key is tried.
            IntPtr certStore = CryptWin32.CertOpenStore(
                CryptApi.X509.CERT_STORE_PROV_MEMORY,
                0,
                IntPtr.Zero,
                0,
                IntPtr.Zero);
            if ((certStore == IntPtr.Zero) || 
                !CryptWin32.CertAddCertificateContextToStore(
                    certStore, 
                    this.ContextPtr, 
                    CERT_STORE_ADD_NEW, 
                    IntPtr.Zero))
            {
                throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
            }
            int dataLen = 0;
            decryptMessagePara.rghCertStore = Marshal.AllocHGlobal(System.IntPtr.Size);
            try
            {
                Marshal.WriteIntPtr(decryptMessagePara.rghCertStore, certStore);
                if (CryptWin32.CryptDecryptMessage(
                    ref decryptMessagePara, 
                    data.Data, 
                    data.DataSize, 
                    IntPtr.Zero,
                    ref dataLen,
                    IntPtr.Zero))
                {
                    CryptData cdData = new CryptData(dataLen);
                    if (CryptWin32.CryptDecryptMessage(
                        ref decryptMessagePara,
                        data.Data,
                        data.DataSize,
                        cdData.Data,
                        ref dataLen,
                        IntPtr.Zero))
                    {
                        cdData.Reduce(dataLen);
                        return cdData;
                    }
                    cdData.Dispose();
                } 

            }
            finally  
            {
                // The pointer array and the store are released whether decryption succeeds or
                // fails; on failure the CryptError below is raised afterwards.
                Marshal.FreeHGlobal(decryptMessagePara.rghCertStore);
                CryptWin32.CertCloseStore(certStore, 0);
            }
            throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
        }

        /// <summary>
        /// Encrypts for this certificate alone. The list does not own its entries, so disposing it
        /// at the end of the using block does not dispose this certificate.
        /// </summary>
        public CryptData Encrypt(CryptData data)
        {
            using (CertificateList certificates = new CertificateList(false))
            {
                certificates.Add(this);
                return Encrypt(data, certificates);
            }
        }

        /// <summary>
        /// Encrypts one buffer to every certificate in the list, so the holder of any one of them
        /// can decrypt. It returns a new CryptData owned by the caller and throws CryptError on
        /// failure.
        /// </summary>
        public static CryptData Encrypt(CryptData data, CertificateList certificates)
        {
            CRYPT_ENCRYPT_MESSAGE_PARA encryptMessagePara = new CRYPT_ENCRYPT_MESSAGE_PARA();
            encryptMessagePara.cbSize = Marshal.SizeOf(typeof(CRYPT_ENCRYPT_MESSAGE_PARA));
            encryptMessagePara.dwMsgEncodingType = CryptData.ANS1_ENCODING_TYPE;
            encryptMessagePara.hCryptProv = IntPtr.Zero;
            // AES-128 in CBC mode, which RFC 5751 requires every receiving agent to decrypt.
            encryptMessagePara.ContentEncryptionAlgorithm.pszObjId = "2.16.840.1.101.3.4.1.2";
            encryptMessagePara.ContentEncryptionAlgorithm.Parameters.cbData = 0;
            encryptMessagePara.ContentEncryptionAlgorithm.Parameters.pbData = IntPtr.Zero;
            encryptMessagePara.pvEncryptionAuxInfo = IntPtr.Zero;
            encryptMessagePara.dwFlags = 0;
            encryptMessagePara.dwInnerContentType = 0;

            // The recipient array is a packed native array of context pointers: for 3 recipients
            // it spans 3 times the pointer size.
            using (CryptData x509Pointers = new CryptData(IntPtr.Size * certificates.Count))
            {
                for (int i = 0; i < certificates.Count; i++)
                {
                    Marshal.WriteIntPtr(x509Pointers.Data, i * IntPtr.Size, certificates[i].ContextPtr);
                }
                int encryptedDataSize = 0;
                if (CryptWin32.CryptEncryptMessage(
                    ref encryptMessagePara,
                    certificates.Count,
                    x509Pointers.Data,
                    data.Data,
                    data.DataSize,
                    IntPtr.Zero,
                    ref encryptedDataSize))
                {
                    CryptData cdEncryptedData = new CryptData(encryptedDataSize);
                    if (CryptWin32.CryptEncryptMessage(
                        ref encryptMessagePara,
                        certificates.Count,
                        x509Pointers.Data,
                        data.Data,
                        data.DataSize,
                        cdEncryptedData.Data,
                        ref encryptedDataSize))
                    {
                        cdEncryptedData.Reduce(encryptedDataSize);
                        return cdEncryptedData;
                    }
                    cdEncryptedData.Dispose();
                }
            }
            throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
        }

        /// <summary>
        /// Links the certificate to a key container and provider by setting its key provider info
        /// property, with the provider type fixed to RSA_FULL and keyType passed as the key spec.
        /// The cached PrivateKey value read at construction is not refreshed.
        /// </summary>
        public void SetPrivateKey(string name, string csp, int keyType)
        {
            CRYPT_KEY_PROV_INFO info = new CRYPT_KEY_PROV_INFO();
            info.pwszContainerName = name;
            info.pwszProvName = csp; 
            info.dwProvType = CryptApi.PROV.RSA_FULL;
            info.dwFlags = 0;
            info.cProvParam = 0;
            info.rgProvParam = IntPtr.Zero;
            info.dwKeySpec = keyType;

            if (!CryptWin32.CertSetCertificateContextProperty(
                this.ContextPtr,
                CryptApi.X509.CERT_KEY_PROV_INFO_PROP_ID,
                0,
                ref info))
            {
                throw new CryptError(CryptWin32.GetLastErrorText(), CryptWin32.GetLastError());
            }
        }

        /// <summary>
        /// Typed overload that passes the enum's numeric value to the int version.
        /// </summary>
        public void SetPrivateKey(string name, string csp, CertificateKeyType keyType)
        {
            this.SetPrivateKey(name, csp, (int)keyType);
        }        
        #region Properties

        /// <summary>
        /// Each read marshals a new copy of the native CERT_CONTEXT, so changes to the returned
        /// struct never reach the native certificate.
        /// </summary>
        public CERT_CONTEXT Context
        {
            get
            {
                return (CERT_CONTEXT)Marshal.PtrToStructure(certContext, typeof(CERT_CONTEXT));
            }
        }

        /// <summary>
        /// Returns the owned reference without duplicating it, so it is valid only until this
        /// instance is disposed.
        /// </summary>
        public IntPtr ContextPtr
        {
            get
            {
                return (certContext);
            }
        }

        public string IssuedTo
        {
            get
            {
                return issuedTo;
            }
        }

        public string IssuedBy
        {
            get
            {
                return issuedBy;
            }
        }

        public string Email
        {
            get
            {
                return email;
            }
        }

        public DateTime ValidFrom
        {
            get
            {
                return validFrom;
            }
        }

        public DateTime ValidTo
        {
            get
            {
                return validTo;
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
        }

        /// <summary>
        /// Like the other Is* properties, this returns true both when the usage is listed and when
        /// the certificate lists no usages.
        /// </summary>
        public bool IsServerAuthentication
        {
            get
            {
                return this.CheckUsage(CertificateEnhancedUsage.OID_PKIX_KP_SERVER_AUTH);
            }
        }

        public bool IsClientAuthentication
        {
            get
            {
                return this.CheckUsage(CertificateEnhancedUsage.OID_PKIX_KP_CLIENT_AUTH);
            }
        }

        public bool IsCodeSigning
        {
            get
            {
                return this.CheckUsage(CertificateEnhancedUsage.OID_PKIX_KP_CODE_SIGNING);
            }
        }

        public bool IsSecureEmail
        {
            get
            {
                return this.CheckUsage(CertificateEnhancedUsage.OID_PKIX_KP_EMAIL_PROTECTION);
            }
        }

        public CertificateVersion Version
        {
            get
            {
                return version;
            }
        }

        public string SignatureAlgorithm
        {
            get
            {
                return signatureAlgorithm;
            }
        }

        public string SignatureAlgorithmName
        {
            get
            {
                return signatureAlgorithmName;
            }
        }

        public string PublicKeyAlgorithm
        {
            get
            {
                return publicKeyAlgorithm;
            }
        }

        public string PublicKeyAlgorithmName
        {
            get
            {
                return publicKeyAlgorithmName;
            }
        }

        public string Subject
        {
            get
            {
                return subject;
            }
        }

        public string PrivateKey
        {
            get
            {
                return privateKey;
            }
        }

        /// <summary>
        /// The setter stores the array and writes it to the certificate at once; assigning null
        /// writes an empty usage list.
        /// </summary>
        public string[] Usage
        {
            get
            {
                return usage;
            }
            set
            {
                usage = value;
                SetUsageFlags(usage);
            }
        }

        public string FriendlyName
        {
            get
            {
                return friendlyName;
            }
            // Writes to the certificate only when the value differs from the cached one; a null
            // value is written as an empty name but cached as null.
            set
            {
                if (friendlyName != value)
                {
                    friendlyName = value;
                    SetFriendlyName(friendlyName);
                }
            }
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Releases the context now and suppresses the finalizer, since nothing is left for it to
        /// free.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// A strongly-typed collection of <see cref="Certificate"/> objects.
    /// </summary>
    [ListBindable(BindableSupport.No)]
    public class CertificateList : CollectionBase, IDisposable
    {
        /// <summary>
        /// When true, the list disposes certificates taken out by Clear or RemoveAt; when false, it
        /// only drops its references to them.
        /// </summary>
        private bool ownsObjects = false;

        /// <summary>
        /// Clears only on explicit disposal; the finalizer leaves the certificates alone, since
        /// each one frees its own context in its own finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Clear();
            }
        }

        ~CertificateList()
        {
            Dispose(false);
        }

        public CertificateList(bool ownsObjects)
        {
            this.ownsObjects = ownsObjects;
        }

        /// <summary>
        /// CollectionBase calls this before the items are removed, which is why the loop can still
        /// enumerate and dispose them.
        /// </summary>
        protected override void OnClear()
        {
            base.OnClear();
            if (this.ownsObjects)
            {
                foreach (object obj in this.List)
                {
                    ((Certificate)obj).Dispose();
                } 
            }
        }

        /// <summary>
        /// Called for RemoveAt and Remove. For an owning list, Remove therefore disposes the
        /// certificate here and again in Remove; the second call does nothing because the context
        /// is already zeroed.
        /// </summary>
        protected override void OnRemove(int index, object theValue)
        {
            base.OnRemove(index, theValue);
            if (this.ownsObjects)
            {
                (theValue as Certificate).Dispose();
            }
        }
        /// <summary>
        /// Gets a <see cref="Certificate"/> object from the
        /// CertificateList by its index.
        /// </summary>
        public Certificate this[int index]
        {
            // Reads through InnerList, which skips the CollectionBase hooks; that is fine for a
            // read.
            get { return (Certificate)InnerList[index]; }
        }

        /// <summary>
        /// Add a <see cref="Certificate"/> object to the CertificateList.  
        /// </summary>
        public void Add(Certificate certificate)
        {
            // Adding goes through List, so the CollectionBase validation hooks run.
            List.Add(certificate);
        }

        /// <summary>
        /// Adds an array of <see cref="Certificate"/> instances to the 
        /// CertificateList.
        /// </summary>
        /// <param name="certificates">The Certificate instances to add.</param>
        public void AddRange(Certificate[] certificates)
        {
            foreach (Certificate certificate in certificates)
            {
                Add(certificate);
            }
        }

        /// <summary>
        /// Removes the specified Certificate from the collection 
        /// and disposes it.
        /// </summary>
        /// <param name="certificate">The Certificate instance to remove.</param>
        public void Remove(Certificate certificate)
        {
            // The certificate is disposed after removal whatever ownsObjects is set to, so callers
            // must not use it afterwards.
            List.Remove(certificate);
            certificate.Dispose();
        }

        /// <summary>
        /// Clears the list, disposing the entries only if the list owns them, and suppresses the
        /// finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
} 
