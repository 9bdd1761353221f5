/*
 * Event data for a LIST command: it exposes the parsed parameters and lets a handler set Handled,
 * which starts false, to report that it dealt with the command.
 */
namespace Expand.Net {
  public class NntpListCommandEventArgs : NntpConnectionEventArgs {
    private TcpCommandParams parameters;
    private bool handled;

    public NntpListCommandEventArgs(NntpCommandConnection connection, TcpCommandParams parameters)
      : base(connection) {
      this.parameters = parameters;
      handled = false;
    }

    public TcpCommandParams Parameters {
      get { return parameters; }
    }

    public bool Handled {
      get { return handled; }
      set { handled = value; }
    }
  }
}
