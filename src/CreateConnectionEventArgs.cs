namespace Expand.Net
{
  using System;

  /// <summary>
  /// This class contain arguments of CreateConnection event
  /// </summary>
  public class CreateConnectionEventArgs: EventArgs
  {
    private UserConnection connection;
    
    /// <summary>
    /// This routine constructs event arguments
    /// </summary>
    public CreateConnectionEventArgs()
    {
      // A handler may set Connection; it stays null when no handler sets it.
      connection = null;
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
      
      set
      {
        connection = value;
      }
    }
  }
}
