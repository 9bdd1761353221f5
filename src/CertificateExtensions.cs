/*
 * Keeps an ordered list of CertificateExtension objects and builds one unmanaged CERT_EXTENSION
 * array from them. Reading Extension allocates that array and has each extension write its own
 * entry at its slot, in list order. The array is cached in rgExtension and freed by Init, which
 * Add, Clear, Dispose and each read of Extension call first. A pointer returned earlier therefore
 * goes stale once the collection changes or is read again.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Expand.Net.CryptApi;

namespace Expand.Net
{
  public class CertificateExtensions:ICollection,IDisposable
  {
    ArrayList list;
    CryptData rgExtension;

    #region Constructor and Destructor
    void Init() {
      if (rgExtension!=null) {
        rgExtension.Dispose();
        rgExtension=null;
      }
    }
    
    protected virtual void Dispose(bool disposing) {
      Init();
      if (disposing) { 
        Clear();
      }
    } // Dispose()

    ~CertificateExtensions() { 
			Dispose(false);
		} // destructor

    public CertificateExtensions() {
      list=new ArrayList();
    } //(constructor)
    #endregion
    
    #region Properties
    public CertificateExtension this[int index] {
      get {
        return (CertificateExtension)list[index];
      }
    } // Item[]

    public IntPtr Extension {
      get {
        Init();
        // Slot i starts at i times the structure size, so with a 32-byte structure, index 2 is
        // written at offset 64.
        rgExtension=new CryptData(this.Count*(Marshal.SizeOf(typeof(CERT_EXTENSION))));
        for (int index=0;index<this.Count;index++) {
          this[index].GetExtension(rgExtension.Data,
                                   index*Marshal.SizeOf(typeof(CERT_EXTENSION)));
        }
        return rgExtension.Data;
      }
    } // Extension
    #endregion
    
    public void Add(CertificateExtension item) {
      Init();
      list.Add(item);
    } // Add()

    public void Clear() {
      Init();
      // Clear disposes each extension before dropping it, so the collection owns what is added to
      // it. The finalizer path skips this and frees only the array.
      foreach (CertificateExtension ext in this) {
        ext.Dispose();
      }
      list.Clear();
    } // Clear()


    #region ICollection members
    public IEnumerator GetEnumerator() {
      return list.GetEnumerator();
    } // GetEnumerator()

    public int Count { 
      get {
        return list.Count;
      }
    } // Count

    public bool IsSynchronized { 
      get { 
        return list.IsSynchronized;
      }
    } // IsSynchronized

    public object SyncRoot {
      get {
        return list.SyncRoot;
      }
    } // SyncRoot

    public void CopyTo(Array array,int index) {
      list.CopyTo(array,index);
    } // CopyTo()
    #endregion
    
    #region IDisposable Members
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    } // Dispose()
    #endregion
    
  } // class CertificateExtensions
}
