using System;
using System.IO;

namespace Expand.Net
{
  /// <summary>
	/// Событие добавления данных части сообщения
  /// </summary>
  public class BodyDataAddedEventArgs : EventArgs
  {
    MessageBody body;
    Stream data;
    /// <summary>
    /// Data is the same Stream the sender passed in, not a copy. Reading it moves its position,
    /// which the sender will see.
    /// </summary>
    public BodyDataAddedEventArgs(MessageBody body, Stream data)
    {
      this.body = body;
      this.data = data;
    }
    public Stream Data { get { return data; } }
    public MessageBody Body { get { return body; } }
  }

  /// <summary>
	/// Событие хода кодирования части сообщения
  /// </summary>
  public class BodyEncodingProgressEventArgs: EventArgs
  {
    MessageBody body;
    long bytesProceed;
    long totalBytes;

    /// <summary>
    /// Progress is the ratio bytesProceed / totalBytes. For example, 512 of 2048 is 25%. The
    /// constructor does not check that totalBytes is non-zero, so a handler must guard against
    /// dividing by zero.
    /// </summary>
    public BodyEncodingProgressEventArgs(MessageBody body, long bytesProceed, long totalBytes)
    {
      this.body = body;
      this.bytesProceed = bytesProceed;
      this.totalBytes = totalBytes;
    }

		/// <summary>
    /// Кодированная часть сообщения
		/// </summary>
    public MessageBody Body { get { return body; } }
		/// <summary>
    /// Кол-во кодированных байт
		/// </summary>
    public long BytesProceed { get { return bytesProceed; } }
		/// <summary>
    /// Общее кол-во байт
		/// </summary>
    public long TotalBytes { get { return totalBytes; } }
  }
}
