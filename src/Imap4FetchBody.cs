/*
 * Writes the payload of an IMAP FETCH BODY[...] item as a literal: the command text, then "{size}"
 * and CRLF, then that many bytes. Build either streams the whole message, or parses it into a
 * MailMessage and walks the dotted section path through BuildBodyPart. BuildBodyPart recurses into
 * nested multipart lists and ends in BuildBodyContent, BuildBodyFields or BuildTextBody. Lines are
 * read from the DataStringCollection by index, using the start positions and line counts the
 * parsed parts carry, and each line is written back with CRLF appended.
 */
using System;
using System.IO;
using System.Collections;
using System.Globalization;

namespace Expand.Net {
  public sealed class Imap4FetchBody {
    /// <summary>
    /// Example: command "BODY[1]" with a size of 120 writes "BODY[1] {120}" and CRLF; the size must
    /// equal the bytes written after it, or the client misreads the stream.
    /// </summary>
    private static void BuildBodyPartTitle(string command, long dataSize, string charSet, Stream response) {
      byte[] Buffer = Translator.GetBytes(command + " {" + dataSize.ToString() + "}\r\n", charSet);
      response.Write(Buffer, 0, Buffer.Length);
    }

    /// <summary>
    /// Picks a start line, a line count and a byte size, from the part when one is given and from
    /// the whole message otherwise; with returnHeader the count and size are recomputed from the
    /// lines themselves.
    /// </summary>
    private static void BuildBodyContent(DataStringCollection message, MessageBody body,
      string command, Stream response, bool returnHeader) {
      int firstIndex, maxIndex;
      long size;
      if (body != null) {
        if (returnHeader) {
          // RawStart points at the part's own header lines, EncodedStart past them at its content.
          firstIndex = (int)body.RawStart;
        }
        else {
          firstIndex = (int)body.EncodedStart;
        }
        maxIndex = body.EncodedLines;
        size = body.EncodedSize;
      }
      else {
        firstIndex = 0;
        maxIndex = message.Count;
        size = message.StringsSize;
      }
      if (returnHeader) {
        // The header runs to its empty line, whether or not the body has as many lines.
        maxIndex = message.Count - firstIndex;
        size = 0;
        // Counts lines up to and including the first empty one, adding two bytes per line for
        // CRLF; example: lines "From: a" and "" give size 7+2+0+2 = 11 and maxIndex 2.
        for (int i = 0; i < maxIndex; i++) {
          int j = i + firstIndex;
          if (j >= message.Count) {
            maxIndex = i + 1;
            break;
          }
          byte[] data = message.GetData(j);
          size += data.Length + 2;
          if (data.Length == 0) {
            maxIndex = i + 1;
            break;
          }
        }
      }
      BuildBodyPartTitle(command, size, message.CharSet, response);
      // Stops at the end of the collection even if maxIndex promises more lines.
      for (int i = 0; i < maxIndex; i++) {
        int j = i + firstIndex;
        if (j >= message.Count) {
          break;
        }
        byte[] data = message.GetData(j);
        response.Write(data, 0, data.Length);
        response.WriteByte(13);
        response.WriteByte(10);
      }
    }

    /// <summary>
    /// Depth-first search for the first TextBody, descending into multipart children in order;
    /// returns false when none is found so the caller can fall back.
    /// </summary>
    private static bool BuildTextBody(DataStringCollection message, MessageBodyList bodies,
      string command, Stream response) {
      foreach (MessageBody Body in bodies) {
        if (Body is MultipartBody) {
          if (BuildTextBody(message, ((MultipartBody)Body).Bodies, command, response)) {
            return true;
          }
        }
        else
          if (Body is TextBody) {
          BuildBodyContent(message, Body, command, response, false);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Answers HEADER.FIELDS or HEADER.FIELDS.NOT from the part's raw header, or from the whole
    /// message when body is null; fetchFields must split into exactly two non-empty words, the
    /// keyword and the parenthesised list, or the result is NIL.
    /// </summary>
    private static void BuildBodyFields(DataStringCollection message, MessageBody body,
      string command, string fetchFields, Stream response, bool isNot) {
      String[] Words = StringUtils.ExtractQuotedWords(fetchFields, ' ', new char[] { '(' },
        new char[] { ')' }, false);
      String Value = String.Empty;
      if (Words.Length == 2 && Words[0].Length != 0 && Words[1].Length != 0) {
        String[] IncludedFields = StringUtils.ExtractQuotedWords(Words[1], ' ', new char[] { '\"' },
          new char[] { '\"' }, false);
        HeaderFieldList FieldsList = new HeaderFieldList();
        IList Msg = message;
        if (body != null) {
          Msg = body.RawHeader;
        }
        HeaderFieldList.GetHeaderFieldList(0, Msg, FieldsList);
        if (isNot) {
          foreach (HeaderField Field in FieldsList) {
            // NOT branch: keeps every header whose upper-cased name is absent from the requested
            // list, in header order.
            if (Array.IndexOf(IncludedFields, Field.Name.ToUpper(CultureInfo.InvariantCulture)) < 0) {
              Value += Field.Name;
              Value = Value + ": " + HeaderFieldList.GetHeaderFieldValue(Msg, Field) + StringUtils.CrLf;
            }
          }
        }
        else {
          // Requested-fields branch: output follows the order of the request, and names missing
          // from the header are skipped.
          foreach (string IncludedField in IncludedFields) {
            HeaderField Field = FieldsList[IncludedField];
            if (Field != null) {
              // The name is cut from the raw header line, so it keeps the casing found in the
              // message rather than the request's.
              Value += ((String)Msg[Field.Index]).Substring(0, Field.Name.Length);
              Value = Value + ": " + HeaderFieldList.GetHeaderFieldValue(Msg, Field) + StringUtils.CrLf;
            }
          }
        }
        if (!StringUtils.IsEmpty(Value)) {
          // The extra CRLF is the empty line that ends a header block, and it is counted in the
          // literal size.
          Value += StringUtils.CrLf;
        }
      }
      if (StringUtils.IsEmpty(Value)) {
        // With no matching field the item is written as the atom NIL, with no literal.
        byte[] data = Translator.GetBytes(command + " NIL", message.CharSet);
        response.Write(data, 0, data.Length);
      }
      else {
        byte[] data = Translator.GetBytes(Value, message.CharSet);
        BuildBodyPartTitle(command, data.Length, message.CharSet, response);
        response.Write(data, 0, data.Length);
      }
    }

    /* Danger: you definitely need recursion here, so do not
     * even try to convert it to non-recursive method */
    private static void BuildBodyPart(DataStringCollection message, MessageBodyList bodies,
      MessageBody parent, string command, string[] bodyPart, Stream response) {
      // Handles one dotted section component per call; bodies is the child list at the current
      // level and parent the part reached so far, null at the top.
      if (bodyPart == null || bodyPart.Length == 0) {
        return;
      }
      int Index;
      if (Int32.TryParse(bodyPart[0], out Index)) {
        // Section numbers are 1-based; example: "2" selects bodies[1].
        Index--;
        if (bodies != null && Index > -1 && Index < bodies.Count) {
          MessageBody Body = bodies[Index]; 
          // Remaining components are resolved inside this part; a non-multipart part passes a null
          // list, so a further number falls back to its own content.
          if (bodyPart.Length > 1) {
            string[] Nested = new string[bodyPart.Length - 1];
            Array.Copy(bodyPart, 1, Nested, 0, Nested.Length);
            if (Body is MultipartBody) {
              BuildBodyPart(message, ((MultipartBody)Body).Bodies, Body, command, Nested, response);
            }
            else {
              BuildBodyPart(message, null, Body, command, Nested, response);
            }
          }
          else {
            BuildBodyContent(message, Body, command, response, false);
          }
        }
        else {
          // A number out of range, or no child list, returns the current parent's content instead,
          // which is the whole message when parent is null.
          BuildBodyContent(message, parent, command, response, false);
        }
      }
      else
        if (bodyPart[0] == "HEADER") {
        // The FIELDS list travels in the second component, or in the third for FIELDS.NOT.
        if (bodyPart.Length > 1 && bodyPart[1].IndexOf("FIELDS") > -1) {
          if (bodyPart.Length > 2 && bodyPart[2].IndexOf("NOT") > -1) {
            BuildBodyFields(message, parent, command, bodyPart[2], response, true);
          }
          else {
            BuildBodyFields(message, parent, command, bodyPart[1], response, false);
          }
        }
        else {
          BuildBodyContent(message, parent, command, response, true);
        }
      }
      else
        if (bodyPart[0] == "MIME") {
        // MIME returns the part's header block, the same lines as HEADER.
        BuildBodyContent(message, parent, command, response, true);
      }
      else
        if (bodyPart[0] == "TEXT") {
        // TEXT at a level with children returns the first text part found below; otherwise, or if
        // none exists, the parent's content.
        if (bodies != null) {
          if (!BuildTextBody(message, bodies, command, response)) {
            BuildBodyContent(message, parent, command, response, false);
          }
        }
        else {
          BuildBodyContent(message, parent, command, response, false);
        }
      }
    }

    public static void Build(DataStringCollection message, string command, string bodyPart,
      Stream response) {
      // No section: the whole message is sent, with its size taken from StringsSize.
      if (StringUtils.IsEmpty(bodyPart)) {
        BuildBodyPartTitle(command, message.StringsSize, message.CharSet, response);
        message.SaveToStream(response);
      }
      else {
        using (MailMessage Msg = new MailMessage()) {
          Msg.LoadMessage(message);
          // Upper-casing makes the keyword comparisons in BuildBodyPart case-insensitive; example:
          // "1.2.text" becomes "1", "2", "TEXT".
          bodyPart = bodyPart.ToUpper(CultureInfo.InvariantCulture);
          BuildBodyPart(message, Msg.Bodies, null, command, StringUtils.ExtractWords(bodyPart, new char[] { '.' }),
            response);
        }
      }
    }
  }
}
