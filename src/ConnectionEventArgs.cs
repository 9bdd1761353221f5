namespace Expand.Net
{
  using System;

  /// <summary>
  /// This class contain information about user connection
  /// </summary>
  public class ConnectionEventArgs: EventArgs
  {
    private UserConnection connection;
    
    /// <summary>
    /// This routine constructs event argument
    /// </summary>
    public ConnectionEventArgs(UserConnection connection)
    {
      // The connection is fixed at construction and cannot be replaced by handlers.
      this.connection = connection;
    }
    
    /// <summary>
    /// This property contains user connection
    /// </summary>
    public UserConnection Connection 
    { 
      get
      {
        return connection;
      }
    }
  }
}
