using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Expand.Net.CryptApi
{
	/// <summary>
	/// P/Invoke declarations for the CryptoAPI in crypt32.dll and advapi32.dll. Every import sets
	/// the last error, which GetLastError and GetLastErrorText read after a failed call.
	/// </summary>
	[ComVisible(false)]
	[SuppressUnmanagedCodeSecurity]
	internal sealed class CryptWin32
	{
		private const string Crypt32Dll = "crypt32.dll";
		private const string Advapi32Dll = "advapi32.dll";

		private CryptWin32()
		{
		}

		/// <summary>
		/// The error of the last failed CryptoAPI call.
		/// </summary>
		public static int GetLastError()
		{
			return Marshal.GetLastWin32Error();
		}

		/// <summary>
		/// The system's text for the error of the last failed CryptoAPI call.
		/// </summary>
		public static string GetLastErrorText()
		{
			return Win32.GetErrorText(GetLastError());
		}

		#region crypt32

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType, IntPtr pbCertEncoded, int cbCertEncoded);

		/// <summary>
		/// pvKey is an OID string, an ALG_ID or a name, as dwKeyType says. The result belongs to
		/// crypt32 and is not freed.
		/// </summary>
		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CryptFindOIDInfo(int dwKeyType, byte[] pvKey, int dwGroupId);

		/// <summary>
		/// Use this overload for a structure type given by number, such as X509_NAME.
		/// </summary>
		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptDecodeObject(int dwCertEncodingType, IntPtr lpszStructType, IntPtr pbEncoded, int cbEncoded, int dwFlags, IntPtr pvStructInfo, ref int pcbStructInfo);

		/// <summary>
		/// Use this overload for a structure type given by its OID.
		/// </summary>
		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptDecodeObject(int dwCertEncodingType, [MarshalAs(UnmanagedType.LPStr)] string lpszStructType, IntPtr pbEncoded, int cbEncoded, int dwFlags, IntPtr pvStructInfo, ref int pcbStructInfo);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptEncodeObject(int dwCertEncodingType, int lpszStructType, ref CRYPT_BIT_BLOB pvStructInfo, IntPtr pbEncoded, ref int pcbEncoded);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptEncodeObject(int dwCertEncodingType, int lpszStructType, ref CERT_ENHKEY_USAGE pvStructInfo, IntPtr pbEncoded, ref int pcbEncoded);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CertFindExtension([MarshalAs(UnmanagedType.LPStr)] string pszObjId, int cExtensions, IntPtr rgExtensions);

		[DllImport(Crypt32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int CertGetNameStringW(IntPtr pCertContext, int dwType, int dwFlags, IntPtr pvTypePara, StringBuilder pszNameString, int cchNameString);

		/// <summary>
		/// Pass IntPtr.Zero and 0 to get the length the name needs, terminator included.
		/// </summary>
		[DllImport(Crypt32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int CertNameToStrW(int dwCertEncodingType, ref CRYPT_DATA_BLOB pName, int dwStrType, IntPtr psz, int csz);

		[DllImport(Crypt32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int CertNameToStrW(int dwCertEncodingType, ref CRYPT_DATA_BLOB pName, int dwStrType, [Out] char[] psz, int csz);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, int dwPropId, int dwFlags, ref CRYPT_DATA_BLOB pvData);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, int dwPropId, int dwFlags, ref CRYPT_KEY_PROV_INFO pvData);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertGetEnhancedKeyUsage(IntPtr pCertContext, int dwFlags, IntPtr pUsage, ref int pcbUsage);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertSetEnhancedKeyUsage(IntPtr pCertContext, ref CERT_ENHKEY_USAGE pUsage);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara, bool fDetachedSignature, int cToBeSigned, IntPtr rgpbToBeSigned, IntPtr rgcbToBeSigned, IntPtr pbSignedBlob, ref int pcbSignedBlob);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptVerifyMessageSignature(ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara, int dwSignerIndex, IntPtr pbSignedBlob, int cbSignedBlob, IntPtr pbDecoded, ref int pcbDecoded, IntPtr ppSignerCert);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptVerifyDetachedMessageSignature(ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara, int dwSignerIndex, IntPtr pbDetachedSignBlob, int cbDetachedSignBlob, int cToBeSigned, IntPtr rgpbToBeSigned, IntPtr rgcbToBeSigned, IntPtr ppSignerCert);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptEncryptMessage(ref CRYPT_ENCRYPT_MESSAGE_PARA pEncryptPara, int cRecipientCert, IntPtr rgpRecipientCert, IntPtr pbToBeEncrypted, int cbToBeEncrypted, IntPtr pbEncryptedBlob, ref int pcbEncryptedBlob);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CryptDecryptMessage(ref CRYPT_DECRYPT_MESSAGE_PARA pDecryptPara, IntPtr pbEncryptedBlob, int cbEncryptedBlob, IntPtr pbDecrypted, ref int pcbDecrypted, IntPtr ppXchgCert);

		/// <summary>
		/// Returns a store holding the certificates a PKCS #7 message carries.
		/// </summary>
		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CryptGetMessageCertificates(int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, IntPtr pbSignedBlob, int cbSignedBlob);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CertOpenStore(int lpszStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, IntPtr pvPara);

		/// <summary>
		/// Use this overload to open a system store by name.
		/// </summary>
		[DllImport(Crypt32Dll, CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CertOpenStore(int lpszStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, string pvPara);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertAddCertificateContextToStore(IntPtr hCertStore, IntPtr pCertContext, int dwAddDisposition, IntPtr ppStoreContext);

		/// <summary>
		/// Each call frees pPrevCertContext and returns the next certificate, or IntPtr.Zero after
		/// the last one.
		/// </summary>
		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertGetCertificateChain(int hChainEngine, IntPtr pCertContext, int pTime, IntPtr hAdditionalStore, ref CERT_CHAIN_PARA pChainPara, int dwFlags, int pvReserved, ref IntPtr ppChainContext);

		/// <summary>
		/// pszPolicyOID is a predefined policy given by number, such as 4 for CERT_CHAIN_POLICY_SSL.
		/// </summary>
		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern bool CertVerifyCertificateChainPolicy(int pszPolicyOID, IntPtr pChainContext, ref CERT_CHAIN_POLICY_PARA pPolicyPara, ref CERT_CHAIN_POLICY_STATUS pPolicyStatus);

		[DllImport(Crypt32Dll, SetLastError = true)]
		public static extern void CertFreeCertificateChain(IntPtr pChainContext);

		#endregion

		#region advapi32

		[DllImport(Advapi32Dll, CharSet = CharSet.Auto, SetLastError = true)]
		public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

		[DllImport(Advapi32Dll, SetLastError = true)]
		public static extern bool CryptGetUserKey(IntPtr hProv, ALG_ID dwKeySpec, ref IntPtr phUserKey);

		[DllImport(Advapi32Dll, SetLastError = true)]
		public static extern bool CryptGetKeyParam(IntPtr hKey, int dwParam, byte[] pbData, ref int pdwDataLen, int dwFlags);

		[DllImport(Advapi32Dll, SetLastError = true)]
		public static extern bool CryptDestroyKey(IntPtr hKey);

		[DllImport(Advapi32Dll, SetLastError = true)]
		public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);

		#endregion
	}
}
