using System;
using System.Runtime.InteropServices;
using Expand.Net.CryptApi;

namespace Expand.Net
{
  public class KeyUsageExtension:CertificateExtension
  {
    const int X509_KEY_USAGE=14;

    int usage;

    public KeyUsageExtension(int usage):base("2.5.29.15",true) {
      this.usage=usage;
    } // (constructor)


    public override void GetExtension(IntPtr extension,int offset) {
      CRYPT_BIT_BLOB blob=new CRYPT_BIT_BLOB();
      blob.cbData=1;
      using (CryptData cd=new CryptData(blob.cbData)) { 
        blob.pbData=cd.Data;
        // The byte cast keeps only the low eight bits of usage, so 0x180 becomes 0x80.
        Marshal.WriteByte(blob.pbData,(byte)usage);
        int size=0;
        CryptData encoded=AllocateValue();
        // The first call passes a null output to get the encoded size. The second call fills a
        // buffer of that size, and Reduce trims it to the length actually written.
        if (!CryptWin32.CryptEncodeObject(CryptData.ANS1_ENCODING_TYPE,
                                          X509_KEY_USAGE,
                                          ref blob,IntPtr.Zero,ref size)) {
          throw new CryptError(CryptWin32.GetLastErrorText(),CryptWin32.GetLastError());
        }
        encoded.Allocate(size);
        if (!CryptWin32.CryptEncodeObject(CryptData.ANS1_ENCODING_TYPE,
                                          X509_KEY_USAGE,
                                          ref blob,encoded.Data,ref size)) {
          throw new CryptError(CryptWin32.GetLastErrorText(),CryptWin32.GetLastError());
        }
        encoded.Reduce(size);
        CopyMembers(extension,offset);
      }
    } // GetExtension()

    
  } // class KeyUsageExtension
}
