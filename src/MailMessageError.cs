using System;

namespace Expand.Net
{
  /// <summary>
  /// Marked Serializable, but it has no serialization constructor, so a derived class that adds
  /// fields must add its own.
  /// </summary>
  [Serializable]
  /// <summary>
  /// Класс для ошибок при разборе или создании писем
  /// </summary>
  public class MailMessageError : Exception
  {
    /// <summary>
    /// Неправильный метод кодирования.
    /// Коды MessageError
    /// </summary>
    public const string WrongEncodeMethod = "Wrong encode method in field";
    /// <summary>
    /// Код ошибки неправильного метода кодирования
    /// </summary>
    public const int WrongEncodeMethodCode = -1;

    private int errorCode;
    /// <summary>
    /// Код ошибки
    /// </summary>
    public int ErrorCode { get { return errorCode; } }

    /// <summary>
    /// errorCode is chosen by the caller. WrongEncodeMethodCode (-1) is the only code this class
    /// defines, and it pairs with the WrongEncodeMethod message.
    /// </summary>
    public MailMessageError(string message, int errorCode)
      : base(message)
    {
      this.errorCode = errorCode;
    }
    public MailMessageError(string message, int errorCode, Exception exception)
      : base(message, exception)
    {
      this.errorCode = errorCode;
    }
  }
}
