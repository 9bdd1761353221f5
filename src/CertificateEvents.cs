/*
 * Defines argument types for two certificate events. GetCertificateEventArgs starts empty, and a
 * handler fills in its Certificate, its ExtraCerts list and its Handled flag.
 * CertificateVerifiedEventArgs is fixed at construction and exposes a certificate and two trust
 * integers read-only.
 */
using System;

namespace Expand.Net
{
  public class GetCertificateEventArgs : EventArgs {
    Certificate certificate;
    CertificateList extraCerts;
    bool handled;

    #region Constructor and Destructor
    /// <summary>
    /// ExtraCerts is created here and has no setter, so handlers add to this one list rather than
    /// replace it. Certificate stays null and Handled stays false until a handler sets them.
    /// </summary>
    public GetCertificateEventArgs() {
      extraCerts=new CertificateList(false);
    } // (constructor)
    #endregion

    #region Properties
    public Certificate Certificate { 
      get {
        return certificate;
      }
      set {
        certificate=value;
      }
    } // Certificate

    public CertificateList ExtraCerts {
      get {
        return extraCerts;
      }
    } // ExtraCerts

    public bool Handled{
      get {
        return handled;
      }
      set {
        handled=value;
      }
    } // Handled
    #endregion
  } // class GetCertificateEventArgs


  public class CertificateVerifiedEventArgs: EventArgs {
    Certificate certificate;
    int trustStatus;
    int trustInfo;

    #region Constructor and Destructor
    public  CertificateVerifiedEventArgs(Certificate certificate,int trustStatus,int trustInfo) {
      this.certificate=certificate;
      this.trustStatus=trustStatus;
      this.trustInfo=trustInfo;
    } // (constructor)
    #endregion
    
    #region Properties
    public Certificate Certificate { 
      get {
        return certificate;
      }
    } // Certificate

    public int TrustStatus { 
      get {
        return trustStatus;
      }
    } // TrustStatus

    public int TrustInfo {
      get {
        return trustInfo;
      }
    } // TrustInfo
    #endregion
  } // class CertificateVerifiedEventArgs
}
