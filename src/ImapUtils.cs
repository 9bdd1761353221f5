using System;
using System.Text;

namespace Expand.Net
{
  /// <summary>
  /// Набор полезных функций для работы с IMAP4
  /// </summary>
  public sealed class ImapUtils
  {
    private ImapUtils()
    {
    }

    /// <summary>
    /// Получение строки из IMAP4 флагов сообщений
    /// </summary>
    /// <param name="flags"></param>
    /// <returns></returns>
    public static string GetStrByImapMessageFlags(MailMessageFlags flags)
    {
      // This array and flagsValue are matched by index, so a flag added to one must go at the same
      // position in the other.
      string[] flagsName =
      {
        "",
        "\\Answered",
        "\\Flagged",
        "\\Deleted",
        "\\Seen",
        "\\Draft",
        "\\Recent"
      };

      MailMessageFlags[] flagsValue =
      {
        MailMessageFlags.None,
        MailMessageFlags.Answered,
        MailMessageFlags.Flagged,
        MailMessageFlags.Deleted,
        MailMessageFlags.Seen,
        MailMessageFlags.Draft,
        MailMessageFlags.Recent
      };

      StringBuilder sb = new StringBuilder();
      int i;

      for (i = 0; i < flagsName.Length; i++)
      {
        // The None entry is zero, so this test never passes for index 0 and the empty name is
        // never appended.
        if ((flags & flagsValue[i]) != 0)
        {
          // A space goes before every name except index 0, so the text can start with a space. For
          // example, Seen | Draft builds " \Seen \Draft", and the Trim below turns it into "\Seen
          // \Draft".
          if (i > 0)
          {
            sb.Append(' ');
          }
          sb.Append(flagsName[i]);
        }
      }
      string result = sb.ToString();

      // удаляем пробелы в начале и в конце строки
      if (!StringUtils.IsEmpty(result))
      {
        result = result.Trim();
      }
      return result;
    }

    /// <summary>
    /// Выделение флагов сообщений из строки
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static MailMessageFlags GetImapMessageFlagsByStr(string text)
    {
      MailMessageFlags retval = MailMessageFlags.None;

      // проверяем наличие подстроки с соответствующим флагом
      if (text.IndexOf("\\ANSWERED") >= 0)
      {
        retval |= MailMessageFlags.Answered;
      }
      if (text.IndexOf("\\FLAGGED") >= 0)
      {
        retval |= MailMessageFlags.Flagged;
      }
      if (text.IndexOf("\\DELETED") >= 0)
      {
        retval |= MailMessageFlags.Deleted;
      }
      if (text.IndexOf("\\SEEN") >= 0)
      {
        retval |= MailMessageFlags.Seen;
      }
      if (text.IndexOf("\\DRAFT") >= 0)
      {
        retval |= MailMessageFlags.Draft;
      }
      if (text.IndexOf("\\RECENT") >= 0)
      {
        retval |= MailMessageFlags.Recent;
      }
      return retval;
    }

    /// <summary>
    /// Выделяет размер сообщения из ответа сервера
    /// (число в последних фигурных скобках)
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    public static long ExtractMessageSize(string source)
    {
      /*
       * Parsing for IMAP 'FETCH' command with arguments
       * '(RFC822 RFC822.HEADER RFC822.SIZE)'
       */
      int pos = source.LastIndexOf('}');
      // With no closing brace the result is 0, the same as when the text between the braces is not
      // a number.
      if (pos < 0)
      {
        return 0;
      }
      // Looks for the opening brace only before the last closing brace. For example, "... {1234}"
      // gives 1234.
      int openPos = source.LastIndexOf('{', pos);
      if (openPos < 0)
      {
        return 0;
      }

      return StringUtils.StrToInt64Def(source.Substring(openPos + 1, pos - openPos - 1), 0);
    }

    /// <summary>
    /// Парсит ответ на запрос LIST
    /// </summary>
    /// <param name="mailBoxInfo"></param>
    /// <param name="separator"></param>
    /// <param name="name"></param>
    public static void ParseMailboxInfo(string mailBoxInfo, ref char separator, ref string name)
    {
      separator = '\x00';
      name = String.Empty;

      // The name starts after the first ")", which ends the attribute list. After the trim the
      // rest looks like "\"/\" \"INBOX\"".
      int p = mailBoxInfo.IndexOf(")");
      if (p > -1)
      {
        // получаем остаток строки
        name = mailBoxInfo.Substring(p + 1).Trim();

        // получаем разделитель. Нужно удалить ковычки из строки 
        if (!StringUtils.IsEmpty(name) && name[0] == '"')
        {
          // Takes the character between the quotes of the delimiter. If the rest is not quoted,
          // the separator stays '\0'.
          separator = name[1];
        }
        // удаляем разделитель из строки
        name = name.Substring(3).Trim();

        // снимаем ковычки
        name = StringUtils.ExtractQuotedString(name, '"');
      }
    }

    /// <summary>
    ///  Проверяет, находится ли сервер в одном из указанных состояний
    /// </summary>
    /// <param name="currentState"></param>
    /// <param name="checkStates"></param>
    /// <returns></returns>
    public static bool IsInState(Imap4ConnectionState currentState, Imap4ConnectionState[] checkStates)
    {
      for (int i = 0; i < checkStates.Length; i++) 
        if (currentState == checkStates[i]) 
          return true;
      return false;
    }

    /// <summary>
    /// Приведение даты и времени в один формат IMAP4 сервера.
    /// В результате дата представлена в формате "08-Sep-2011 18:46:00 -0300".
    /// Предполагается, что дата и время представлены в локальном часовом поясе
    /// </summary>
    /// <param name="date"></param>
    /// <returns></returns>
    public static string DateTimeToImapTime(DateTime date)
    {
      // InvariantCulture keeps month names in English whatever the local culture is. Day and hour
      // take two digits each, as IMAP's date-time needs, and the hour uses the 24-hour clock.
      string dateText = date.ToString("dd-MMM-yyyy HH\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture);
      TimeSpan timeZone = System.TimeZone.CurrentTimeZone.GetUtcOffset(date);

      // The sign comes from Hours alone, so a negative offset of under one hour, such as -00:30,
      // is written with "+".
      string utcSignStr = timeZone.Hours >= 0 ? "+" : "-";
      return dateText + String.Format(" {0}{1:00}{2:00}", utcSignStr, System.Math.Abs(timeZone.Hours), System.Math.Abs(timeZone.Minutes));
    }
  }
}
