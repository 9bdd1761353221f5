/*
 * Opens the named key container through a CryptoAPI provider, reads the user key's kind, algorithm
 * and bit length, and then releases every handle, so the object keeps only copied values. If the
 * container cannot be opened, Load throws CryptError with the Win32 error text and code.
 */
using System;
using System.Runtime.InteropServices;
using Expand.Net.CryptApi;

namespace Expand.Net
{
  public class CertificateKey
  {
    string name;
    CertificateKeyType type;
    int length;
    string algorithm;
    string algorithmName;

    #region Constructor and Destructors
    protected virtual void Load(string name,string csp) {
			this.name=name;
			IntPtr hProv=IntPtr.Zero;
			try {
				if (!CryptWin32.CryptAcquireContext(ref hProv,name,csp,PROV.RSA_FULL,0)) {
					throw new CryptError(CryptWin32.GetLastErrorText(),CryptWin32.GetLastError());
				}
				IntPtr hKey=IntPtr.Zero;
				try { 
					// The key-exchange key is tried first, and the signature key only if that
					// fails. If neither exists, hKey stays zero, Type keeps its default, and
					// Algorithm, AlgorithmName and Length stay null or zero without an error.
					if (CryptWin32.CryptGetUserKey(hProv,ALG_ID.AT_KEYEXCHANGE,ref hKey)) {
						type=CertificateKeyType.KeyExchange;
					} else if (CryptWin32.CryptGetUserKey(hProv,ALG_ID.AT_SIGNATURE,ref hKey)) {
						type=CertificateKeyType.Signature;
					}
					if (hKey!=IntPtr.Zero) {
						byte[] aBuffer=new byte[256];
						int iSize=aBuffer.Length;
						if (CryptWin32.CryptGetKeyParam(hKey,(int)GetKeyParamFlags.KP_ALGID,aBuffer,ref iSize,0)) {
							IntPtr pOidInfo;
							// The algorithm ID from KP_ALGID is looked up as a key algorithm to
							// get its OID string and display name. An unknown ID leaves both null.
							pOidInfo=CryptWin32.CryptFindOIDInfo((int)OidInfoFlags.CRYPT_OID_INFO_ALGID_KEY,aBuffer,0);
							if (pOidInfo!=IntPtr.Zero) {
								CRYPT_OID_INFO info=(CRYPT_OID_INFO)Marshal.PtrToStructure(pOidInfo,typeof(CRYPT_OID_INFO));
								algorithm=info.pszOID;
								algorithmName=info.pwszName;
							}
						}
						// KP_KEYLEN returns the key size in bits as an Int32, for example 2048.
						if (CryptWin32.CryptGetKeyParam(hKey,(int)GetKeyParamFlags.KP_KEYLEN,aBuffer,ref iSize,0)) {
              length=BitConverter.ToInt32(aBuffer,0);
            }
				  }
        } finally {
	        // The key is destroyed before the outer finally releases the provider context, and
	        // both steps run on every exit path.
	        if (hKey!=IntPtr.Zero) {
		        CryptWin32.CryptDestroyKey(hKey);
	        }
        }
      } finally {
				if (hProv!=IntPtr.Zero) {
					CryptWin32.CryptReleaseContext(hProv,0);
				}
			}
		} // Load()

    public CertificateKey(string name,string csp) {
      Load(name,csp);
    } // (constructor)
    #endregion

    #region Properties
    public string Name { 
      get {
        return name;
      }
    } // Name

    public CertificateKeyType Type { 
      get {
        return type;
      }
    } // Type

    public int Length { 
      get { 
        return length;
      }
    } // Length

    public string Algorithm { 
      get {
        return algorithm;
      }
    } // Algorithm

    public string AlgorithmName { 
      get {
        return algorithmName;
      }
    } // AlgorithmName
    #endregion
    
  } // class CertificateKey
}
