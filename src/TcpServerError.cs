namespace Expand.Net
{
  using System;

  /// <summary>
  /// This class implements server socket error
  /// </summary>
  [Serializable]
  public class TcpServerError: SocketError
  {
    /// <summary>
    /// Messages and codes pair up by position, and the codes occupy the -300 range.
    /// </summary>
    public const string ServerStartedError = "The server is already started";
    public const string ServerStoppedError = "The server is not started";
    public const string ConnectionBlocked = "Connection is blocked";

    public const int ServerStartedErrorCode = -300;
    public const int ServerStoppedErrorCode = -301;
    public const int ConnectionBlockedCode = -302;
    
    /// <summary>
    /// This routine constructs object with error message
    /// </summary>
    /// <param name="message">Message</param>
    /// <param name="errorCode">Error code></param>
    public TcpServerError(string message, int errorCode):
      base(message, errorCode)
    {
    }
    
    /// <summary>
    /// This routine constructs object with error message
    /// </summary>
    /// <param name="message">Message</param>
    /// <param name="errorCode">Error code</param>
    /// <param name="exception">Exception object</param>
    public TcpServerError(string message, int errorCode, Exception exception):
      base(message, errorCode, exception)
    {
    }
  }
}
