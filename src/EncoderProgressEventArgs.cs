/*
 * Holds an encoder's progress as bytes processed so far against the total, for event handlers, and
 * defines the exception an encoder throws.
 */
using System;

namespace Expand.Net
{
  public class EncoderProgressEventArgs : EventArgs
  {
    private long bytesProceed;
    private long totalBytes;

    public EncoderProgressEventArgs(long bytesProceed, long totalBytes)
    {
      this.bytesProceed = bytesProceed;
      this.totalBytes = totalBytes;
    }

    public long BytesProceed
    { get { return bytesProceed; } }     
 
    public long TotalBytes
    { get { return totalBytes; } }     
  }

  /// <summary>
  /// Two fixed messages are provided for unsupported formats and bad input symbols.
  /// </summary>
  [Serializable]
  public class EncoderError : Exception
  {
    public const string ErrorUnsupported = "Unsupported format";
    public const string ErrorWrongSymbols = "Wrong symbols in source stream";

    public EncoderError(string message) : base(message)
    {
    }

    public EncoderError(string message, Exception exception) : base(message, exception)
    {
    }
  }
}
