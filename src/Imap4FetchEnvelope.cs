/*
 * Writes an IMAP ENVELOPE item from the message header. Build reads the header once into a
 * HeaderFieldList. It then emits, in this order, the date, the subject, six address lists, an
 * in-reply-to slot that is always NIL, and the message id. Each value is quoted and escaped, or
 * NIL.
 */
using System;
using System.IO;

namespace Expand.Net {
  public sealed class Imap4FetchEnvelope {
    /// <summary>
    /// Empty or null becomes the bare atom NIL; anything else is wrapped in double quotes, with
    /// inner backslashes and quotes escaped by a backslash as IMAP quoted strings need.
    /// </summary>
    private static String Normalize(String source) {
      if (StringUtils.IsEmpty(source)) {
        return "NIL";
      }
      else {
        return '\"' + source.Replace("\\", "\\\\").Replace("\"", "\\\"") + '\"';
      }
    }

    /// <summary>
    /// Returns the quoted value of the named header, or NIL when it is absent or empty.
    /// </summary>
    private static String GetField(DataStringCollection source, HeaderFieldList fieldList,
      String name) {
      return Normalize(HeaderFieldList.GetHeaderFieldValue(source, fieldList, name));
    }

    /// <summary>
    /// Returns the local part before the first '@'; without an '@' it is empty, which Normalize
    /// turns into NIL.
    /// </summary>
    private static String GetMailboxName(String email) {
      if (StringUtils.IsEmpty(email)) {
        return String.Empty;
      }
      else {
        int At = email.IndexOf('@');
        if (At > -1) {
          return email.Substring(0, At);
        }
        else {
          return String.Empty;
        }
      }
    }

    /// <summary>
    /// Returns the host after the first '@'; without an '@' the whole string is taken as the host.
    /// </summary>
    private static String GetHostName(String email) {
      if (StringUtils.IsEmpty(email)) {
        return String.Empty;
      }
      else {
        int At = email.IndexOf('@');
        if (At > -1) {
          return email.Substring(At + 1);
        }
        else {
          return email;
        }
      }
    }

    /// <summary>
    /// Splits the header on commas and writes each address as (name NIL mailbox host), the NIL
    /// filling the source-route slot; all entries go into one outer list, or NIL when none were
    /// produced.
    /// </summary>
    private static String GetMails(DataStringCollection source, HeaderFieldList fieldList, String name) {
      String Value = HeaderFieldList.GetHeaderFieldValue(source, fieldList, name);
      String[] Mails = StringUtils.GetStringArray(Value, ',');
      Value = String.Empty;
      foreach (String Mail in Mails) {
        String DisplayName = String.Empty;
        String Address = String.Empty;
        MailMessage.GetEmailAddressParts(Mail, ref DisplayName, ref Address);
        Value += '(' + Normalize(DisplayName) + " NIL " + Normalize(GetMailboxName(Address)) + ' ' +
          Normalize(GetHostName(Address)) + ')';
      }
      if (StringUtils.IsEmpty(Value)) {
        return "NIL";
      }
      else {
        return '(' + Value + ')';
      }
    }

    public static void Build(DataStringCollection message, Stream response) {
      HeaderFieldList FieldList = new HeaderFieldList();
      HeaderFieldList.GetHeaderFieldList(0, message, FieldList);
      string Value = GetField(message, FieldList, "Date") + ' ';
      Value += GetField(message, FieldList, "Subject") + ' ';
      string From = GetMails(message, FieldList, "From");
      Value += From + ' ';
      string Sender = GetMails(message, FieldList, "Sender");
      // An absent Sender repeats the From list.
      if (Sender == "NIL") {
        Sender = From;
      }
      Value += Sender + ' ';
      Value += GetMails(message, FieldList, "Reply-To") + ' ';
      Value += GetMails(message, FieldList, "To") + ' ';
      Value += GetMails(message, FieldList, "Cc") + ' ';
      Value += GetMails(message, FieldList, "Bcc") + ' ';
      // In-reply-to slot.
      Value += "NIL ";
      Value += GetField(message, FieldList, "Message-ID");
      Value = "ENVELOPE (" + Value + ')';
      byte[] Buffer = Translator.GetBytes(Value, message.CharSet);
      response.Write(Buffer, 0, Buffer.Length);
    }
  }
}
