namespace Expand.Net
{
  /// <summary>
  /// This class contain information about user connection
  /// </summary>
  public class VerifyClientEventArgs: ConnectionEventArgs
  {
    private Certificate certificate;
    private string statusText;
    private int statusCode;
    /// <summary>
    /// Verified is the only writable member, so handlers can override the verification outcome.
    /// </summary>
    private bool verified;
    
    /// <summary>
    /// This routine constructs event argument
    /// </summary>
    public VerifyClientEventArgs(UserConnection connection, Certificate certificate, string statusText, int statusCode, bool verified): 
      base(connection)
    {
      this.certificate = certificate;
      this.statusText = statusText;
      this.statusCode = statusCode;
      this.verified = verified;
    }

    /// <summary>
    /// This property contains client certificate
    /// </summary>
    public Certificate Certificate 
    { 
      get
      {
        return certificate;
      }
    }

    /// <summary>
    /// This property contains verification status text
    /// </summary>
    public string StatusText 
    { 
      get
      {
        return statusText;
      }
    }

    /// <summary>
    /// This property contains verification status code
    /// </summary>
    public int StatusCode 
    { 
      get
      {
        return statusCode;
      }
    }

    /// <summary>
    /// This property is true if client is verified
    /// </summary>
    public bool Verified 
    { 
      get
      {
        return verified;
      }
      
      set
      {
        verified = value;
      }
    }
  }
}
