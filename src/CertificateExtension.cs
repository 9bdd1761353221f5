using System;
using System.Runtime.InteropServices;

namespace Expand.Net
{
  // CertificateExtension serves as a base class for specific extensions
	public abstract class CertificateExtension:IDisposable
	{
    // internal data
    private string objId;
    private bool critical;
    private IntPtr objIdPtr;
    private CryptData extValue;

    public abstract void GetExtension(IntPtr extension,int offset);
    
    #region Constructor and Destructor
		
    /// <summary>
    /// Unmanaged memory is released on both paths, but the managed value is touched only when
    /// disposing, because the finalizer must not use other finalizable objects.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (disposing && extValue!=null) { 
        extValue.Dispose();
        extValue=null;
      }
      if (objIdPtr!=IntPtr.Zero) {
        Marshal.FreeHGlobal(objIdPtr);
        objIdPtr=IntPtr.Zero;
      }
    } // Dispose()


    ~CertificateExtension(){
      Dispose(false);
    } // destructor

    protected CertificateExtension(string objId,bool critical) {
      this.objId=objId;
      this.critical=critical;
      objIdPtr=IntPtr.Zero;
      extValue=null;
    } //(constructor)
    #endregion

    // helper functions for derived classes:

    public CryptData AllocateValue() {
      extValue=new CryptData();
      return extValue;
    } // AllocateValue()
    
    /// <summary>
    /// Fills one CERT_EXTENSION (object id, critical flag, encoded value) at the given offset. The
    /// pointers written stay owned by this object, so the structure is valid only until Dispose.
    /// </summary>
    public void CopyMembers(IntPtr extension,int offset) {
      // copy the pszObjId
      objIdPtr=Marshal.StringToHGlobalAnsi(objId);
      Marshal.WriteIntPtr(extension,offset,objIdPtr);
      offset+=IntPtr.Size;
      // copy the fCritical, padded to IntPtr.Size because the Value blob after it holds a pointer
      Marshal.WriteInt32(extension,offset,critical?1:0);
      offset+=IntPtr.Size;
      // copy the encoded value: cbData, padded the same way, then pbData
      Marshal.WriteInt32(extension,offset,extValue.DataSize);
      offset+=Marshal.SizeOf(typeof(IntPtr));
      Marshal.WriteIntPtr(extension,offset,extValue.Data);
    } // CopyMembers()

    #region IDisposable Members
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    } // Dispose()
    #endregion
    
  } // class CertificateExtension
}
