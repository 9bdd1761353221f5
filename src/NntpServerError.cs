/*
 * Serializable NNTP server exception whose constructors each forward to TcpCommandServerError,
 * passing the failing command, message and error code and, where given, an inner exception and a
 * needClose flag.
 */
using System;

namespace Expand.Net {
  [Serializable]
  public class NntpServerError : TcpCommandServerError {
    public NntpServerError(string message, int errorCode)
      : base(message, errorCode) {
    }

    public NntpServerError(string command, string message, int errorCode)
      : base(command, message, errorCode) {
    }

    public NntpServerError(string command, string message, int errorCode, bool needClose)
      : base(command, message, errorCode, needClose) {
    }

    public NntpServerError(string command, string message, int errorCode, Exception exception)
      : base(command, message, errorCode, exception) {
    }

    public NntpServerError(string command, string message, int errorCode, Exception exception,
      bool needClose)
      : base(command, message, errorCode, exception, needClose) {
    }
  }
}
