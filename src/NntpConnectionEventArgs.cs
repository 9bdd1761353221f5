/*
 * Base event data that gives each NNTP event access to the connection it concerns.
 */
using System;

namespace Expand.Net {
  public class NntpConnectionEventArgs : EventArgs {
    private NntpCommandConnection connection;

    public NntpConnectionEventArgs(NntpCommandConnection connection) {
      this.connection = connection;
    }

    public NntpCommandConnection Connection {
      get { return connection; }
    }
  }
}
