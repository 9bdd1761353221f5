namespace Expand.Net
{
  using System;

  /// <summary>
  /// This class contain arguments of ServerError event
  /// </summary>
  public class ServerErrorEventArgs: EventArgs
  {
    /// <summary>
    /// The exception is passed to ServerError handlers and may come from accept, read or write.
    /// </summary>
    private Exception exception;
    
    /// <summary>
    /// This routine constructs event arguments
    /// </summary>
    public ServerErrorEventArgs(Exception exception)
    {
      this.exception = exception;
    }

    /// <summary>
    /// This property contains exception
    /// </summary>
    public Exception Exception
    {
      get
      {
        return this.exception;
      }
    }
  }
}
