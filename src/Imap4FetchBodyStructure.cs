/*
 * Writes an IMAP BODYSTRUCTURE item for a message parsed into a MailMessage. A UUEncoded message
 * is reported as one text/plain part, with its size and line count measured from the lines after
 * the header. Otherwise GetMimeBodyStructure recurses through the part list, describing each part
 * with ExtractContentTypeParts and GetMimeBodySize, and a multipart suffix with subtype and
 * boundary is appended at the top level. The text is written in the message's character set, with
 * no literal and no trailing CRLF.
 */
using System;
using System.IO;
using System.Globalization;

namespace Expand.Net {
  public sealed class Imap4FetchBodyStructure {
    private static void GetUueBodySize(DataStringCollection message, ref int size, ref int lines) {
      size = 0;
      lines = 0;
      bool sizeOnly = false;
      for (int i = 0; i < message.Count; i++) {
        if (sizeOnly) {
          size += message.GetData(i).Length + StringUtils.CrLf.Length;
        }
        else {
          if (message.GetData(i).Length == 0) {
            sizeOnly = true;
            lines = i;
          }
        }
      }
      if (lines > 0) {
        lines = message.Count - lines - 1;
      }
    }

    private static String GetMimeBodySize(MessageBody body) {
      String type = String.Empty;
      String subType = String.Empty;
      ExtractContentTypeParts(body.ContentType, ref type, ref subType);
      // The type arrives already quoted, so the comparison includes the quotes; only text parts
      // carry a line count in this position.
      if (!StringUtils.IsEmpty(type) && type.ToUpper(CultureInfo.InvariantCulture) == "\"TEXT\"") {
        return String.Format("{0} {1} ", body.EncodedSize, body.EncodedLines);
      }
      else {
        return String.Format("{0} ", body.EncodedSize);
      }
    }

    private static String GetMimeBodyStructure(MessageBodyList bodies) {
      // Indexed by the numeric value of Body.Encoding, so this order has to follow that
      // enumeration.
      string[] Encodings = {
        "\"7bit\"", "\"quoted-printable\"", "\"base64\"",
        "NIL", "\"8bit\""
      };
      String Value = String.Empty;
      foreach (MessageBody Body in bodies) {
        // Parts are parenthesised one by one only when the list has several; a single part is
        // written bare.
        if (bodies.Count > 1) {
          Value += '(';
        }
        if (Body is TextBody) {
          String Type = String.Empty;
          String SubType = String.Empty;
          ExtractContentTypeParts(Body.ContentType, ref Type, ref SubType);
          Value += String.Format("{0} {1} ", Type, SubType);
          if (!StringUtils.IsEmpty(((TextBody)Body).CharSet)) {
            Value += String.Format("(\"charset\" \"{0}\") ", ((TextBody)Body).CharSet);
          }
          else {
            // The parameter list keeps its place, so the fields after it stay where they belong.
            Value += "NIL ";
          }
          // The body id and description are both NIL for text parts.
          Value += "NIL NIL " + Encodings[(int)Body.Encoding] + ' ';
          Value += GetMimeBodySize(Body);
          Value += "NIL NIL NIL";
        }
        else
          if (Body is AttachmentBody) {
          String Type = String.Empty;
          String SubType = String.Empty;
          ExtractContentTypeParts(Body.ContentType, ref Type, ref SubType);
          Value += String.Format("{0} {1} ", Type, SubType);
          Value += String.Format("(\"name\" \"{0}\") ", ((AttachmentBody)Body).FileName);
          String Id = ((AttachmentBody)Body).ContentID;
          if (!StringUtils.IsEmpty(Id)) {
            // The id is written in angle brackets, added when missing, followed by a NIL
            // description.
            if (Id[0] != '<') {
              Id = '<' + Id + '>';
            }
            Value += '\"' + Id + "\" NIL ";
            Value += Encodings[(int)Body.Encoding] + ' ';
            Value += GetMimeBodySize(Body);
            Value += "NIL NIL NIL";
          }
          else {
            Value += "NIL NIL " + Encodings[(int)Body.Encoding] + ' ';
            Value += GetMimeBodySize(Body);
            // Without an id, the disposition field names the part an attachment and gives its file
            // name.
            Value += String.Format("NIL (\"attachment\" (\"filename\" \"{0}\")) NIL",
              ((AttachmentBody)Body).FileName);
          }
        }
        else
          if (Body is MultipartBody) {
          // Child structures come first, then the subtype and parameters, which is the order IMAP
          // uses for a multipart.
          Value += GetMimeBodyStructure(((MultipartBody)Body).Bodies);
          String Type = String.Empty;
          String SubType = String.Empty;
          ExtractContentTypeParts(Body.ContentType, ref Type, ref SubType);
          // Only the subtype is written for a multipart, so the main type is dropped and the
          // variable reused for the optional "type" parameter.
          Type = String.Empty;
          if (!StringUtils.IsEmpty(((MultipartBody)Body).ContentSubType)) {
            Type = String.Format("\"type\" \"{0}\" ", ((MultipartBody)Body).ContentSubType);
          }
          // Trim removes the trailing space left by the last child before the suffix is added.
          Value = Value.Trim() + String.Format(" {0} ({1}\"boundary\" \"{2}\") NIL NIL",
            SubType, Type, ((MultipartBody)Body).Boundary);
        }
        if (bodies.Count > 1) {
          Value += ')';
        }
      }
      return Value;
    }

    /// <summary>
    /// Example: "text/plain" gives "\"text\"" and "\"plain\""; a missing part stays NIL.
    /// </summary>
    private static void ExtractContentTypeParts(string contentType, ref string type, ref string subType) {
      type = "NIL";
      subType = "NIL";
      string[] Words = StringUtils.ExtractQuotedWords(contentType, '/');
      if (Words.Length != 0) {
        type = '\"' + Words[0] + '\"';
      }
      if (Words.Length > 1) {
        subType = '\"' + Words[1] + '\"';
      }
    }

    public static void Build(DataStringCollection message, Stream response) {
      using (MailMessage Message = new MailMessage()) {
        Message.LoadMessage(message);
        String Value;
        byte[] Buffer;
        // UUEncoded messages have no MIME parts, so a fixed text/plain description is reported.
        if (Message.MessageFormat == MessageFormat.UUEncode) {
          int Size = 0;
          int Lines = 0;
          GetUueBodySize(message, ref Size, ref Lines);
          Value = String.Format("\"TEXT\" \"PLAIN\" NIL NIL NIL \"7BIT\" {0} {1} NIL NIL NIL",
            Size, Lines);
        }
        else {
          Value = GetMimeBodyStructure(Message.Bodies);
          // The top-level multipart suffix is added only when there are several parts and a
          // boundary.
          if (Message.Bodies.Count > 1 && !StringUtils.IsEmpty(Message.Boundary)) {
            string Type = String.Empty;
            string SubType = String.Empty;
            ExtractContentTypeParts(Message.ContentType, ref Type, ref SubType);
            Type = String.Empty;
            if (!StringUtils.IsEmpty(Message.ContentSubType)) {
              Type = string.Format("\"type\" \"{0}\" ", Message.ContentSubType);
            }
            Value = Value.Trim() + String.Format(" {0} ({1}\"boundary\" \"{2}\") NIL NIL",
              SubType, Type, Message.Boundary);
          }
        }
        Value = "BODYSTRUCTURE (" + Value + ')';
        Buffer = Translator.GetBytes(Value, message.CharSet);
        response.Write(Buffer, 0, Buffer.Length);
      }
    }
  }
}
