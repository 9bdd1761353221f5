using System;
using System.Runtime.InteropServices;
using Expand.Net.CryptApi;

namespace Expand.Net
{
  public class EnhancedKeyUsageExtension:CertificateExtension
  {
    const int X509_ENHANCED_KEY_USAGE=36;

    string[] usage;

    /// <summary>
    /// Enhanced key usage is never marked critical.
    /// </summary>
    public EnhancedKeyUsageExtension(string[] usage):base("2.5.29.37",false)
    {
      this.usage=usage;
    } // (constructor)


    /// <summary>
    /// Encodes the usage OIDs as CERT_ENHKEY_USAGE. An empty array yields a zero-count structure
    /// with no strings to free.
    /// </summary>
    public override void GetExtension(IntPtr extension,int offset) {
      // init the EnhancedKeyUsage structure:
      CERT_ENHKEY_USAGE ekt=new CERT_ENHKEY_USAGE();
      ekt.cUsageIdentifier=usage.Length;
      // This buffer holds the array of char* that rgpszUsageIdentifier points at, one pointer per
      // OID.
      using (CryptData cd=new CryptData(ekt.cUsageIdentifier*IntPtr.Size)) { 
        // init the array of char*
        IntPtr[] ptrs=new IntPtr[usage.Length]; // each one is an OID, in string form (null terminated ASCII)
        // The ANSI strings are freed in finally even when encoding throws. Entries never allocated
        // remain IntPtr.Zero, and freeing those does nothing.
        try { 
          for (int i=0;i<usage.Length;i++) {
            IntPtr ptr=Marshal.StringToHGlobalAnsi(usage[i]);
            ptrs[i]=ptr;
            Marshal.WriteIntPtr(cd.Data,i*IntPtr.Size,ptr);
          }	
          ekt.rgpszUsageIdentifier=cd.Data;
          int size=0;
          CryptData encoded=AllocateValue();
          // This is the same two-call pattern: query the size, allocate, encode, then trim to the
          // actual size.
          if (!CryptWin32.CryptEncodeObject(CryptData.ANS1_ENCODING_TYPE,X509_ENHANCED_KEY_USAGE,
                                            ref ekt,IntPtr.Zero,ref size)) {
            throw new CryptError(CryptWin32.GetLastErrorText(),CryptWin32.GetLastError());
          }
          encoded.Allocate(size);
          if (!CryptWin32.CryptEncodeObject(CryptData.ANS1_ENCODING_TYPE,X509_ENHANCED_KEY_USAGE,
                                            ref ekt,encoded.Data,ref size)) {
            throw new CryptError(CryptWin32.GetLastErrorText(),CryptWin32.GetLastError());
          }
          encoded.Reduce(size);
          CopyMembers(extension,offset);
        } finally { 
          // free the ansi strings again (each one has been allocated on the global heap):
          foreach (IntPtr ptr in ptrs) {
            Marshal.FreeHGlobal(ptr);
          }
        }
      }
    } // GetExtension()


  } // class EnhancedKeyUsageExtension
}
