namespace Expand.Net
{
  using System.IO;

  /// <summary>
  /// This class contain information about user connection and data
  /// </summary>
  public class ConnectionDataEventArgs: ConnectionEventArgs
  {
    private Stream data;
    
    /// <summary>
    /// This routine constructs event argument
    /// </summary>
    /// <param name="connection">User connection</param>
    /// <param name="data">Data</param>
    public ConnectionDataEventArgs(UserConnection connection, Stream data): base(connection)
    {
      // The stream is passed as is; in ReadConnection it is the connection's RawData buffer, which
      // holds all unconsumed bytes.
      this.data = data;
    }
    
    /// <summary>
    /// This property contain data
    /// </summary>
    public Stream Data 
    { 
      get
      {
        return data;
      }
    }
  }
}
