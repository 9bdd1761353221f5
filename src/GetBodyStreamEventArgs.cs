using System;
using System.IO;

namespace Expand.Net
{
  /// <summary>
	/// Кеширование части сообщения
  /// </summary>
  public class GetBodyStreamEventArgs: EventArgs
  {
    AttachmentBody body;
    string fileName;
    Stream stream;
    bool handled;

    /// <summary>
    /// Starts with no stream and Handled set to false. A subscriber that caches the part sets
    /// Stream and Handled, and it may replace FileName.
    /// </summary>
    public GetBodyStreamEventArgs(AttachmentBody body, string fileName)
    {
      this.body = body;
      this.fileName = fileName;
      this.stream = null;
      this.handled = false;
    }

		/// <summary>
		/// Поток, где находятся кешированные данные части сообщения
		/// </summary>
    public Stream Stream { get { return stream; } set { stream = value; } }
		/// <summary>
		/// Признак того, что событие обработано подписчиком
		/// </summary>
    public bool Handled { get { return handled; } set { handled = value; } }
		/// <summary>
		/// Параметры части сообщения
		/// </summary>
    public AttachmentBody Body { get { return body; } }
		/// <summary>
		/// The file name where the streams of cached data
		/// </summary>
    public string FileName { get { return fileName; } set { fileName = value; } }
  }
}
