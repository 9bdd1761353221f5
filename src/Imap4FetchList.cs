/*
 * Parses the data-item text of an IMAP FETCH command into Imap4FetchItem objects. Parse clears the
 * list and runs three passes in a fixed order. First a character scanner splits out names,
 * sections and partial ranges. Then bare BODY is renamed and bracketed sections are stripped.
 * Last, the ALL, FAST and FULL macros are expanded.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Expand.Net {
  public class Imap4FetchList : CollectionBase {
    /// <summary>
    /// Single pass over a text buffer. InQuote marks being inside [..] or &lt;..&gt;, where spaces
    /// do not end a word, and Item is the last item added, which receives the section or range that
    /// follows. Example: "BODY[HEADER]&lt;0.100&gt; FLAGS" yields BODY with section "[HEADER]" and
    /// partial "0.100", then FLAGS.
    /// </summary>
    private void ParseDataItems(string source) {
      if (source == null) {
        return;
      }
      int Len = source.Length;
      if (Len == 0) {
        return;
      }
      int Index = 0;
      bool InQuote = false;
      bool InPartial = false;
      Imap4FetchItem Item = null;
      String Buffer = String.Empty;
      while (Len > 0) {
        char Ch = source[Index];
        switch (Ch) {
          case '<':
            if (InQuote) {
              Buffer += Ch.ToString();
            }
            InQuote = true;
            InPartial = true;
            break;

          case '>':
            if (InPartial) {
              if (Item != null) {
                Item.Partial = Buffer;
              }
              Buffer = String.Empty;
              InQuote = false;
            }
            else
              if (InQuote) {
              Buffer += Ch.ToString();
            }
            InPartial = false;
            break;

          case ' ':
            if (!InQuote) {
              Item = null;
              if (!StringUtils.IsEmpty(Buffer)) {
                Item = new Imap4FetchItem(Buffer.ToUpper(CultureInfo.InvariantCulture));
                Add(Item);
              }
              Buffer = String.Empty;
            }
            else {
              Buffer += Ch.ToString();
            }
            break;

          // The word before '[' becomes an item at once, and the bracket starts the buffer so the
          // section keeps it.
          case '[':
            InQuote = true;
            Item = null;
            if (!StringUtils.IsEmpty(Buffer)) {
              Item = new Imap4FetchItem(Buffer.ToUpper(CultureInfo.InvariantCulture));
              Add(Item);
            }
            Buffer = String.Empty + Ch.ToString();
            break;

          case ']':
            Buffer += Ch.ToString();
            // A section is stored only on an item created from the word right before it; a space
            // resets Item to null.
            if (InQuote && Item != null) {
              if (!StringUtils.IsEmpty(Buffer)) {
                Item.Section = Buffer;
              }
            }
            Buffer = String.Empty;
            InQuote = false;
            break;

          default:
            Buffer += Ch.ToString();
            break;
        }
        Index++;
        Len--;
      }
      // Text left inside an unclosed bracket is dropped.
      if (!InQuote && !StringUtils.IsEmpty(Buffer)) {
        Item = new Imap4FetchItem(Buffer.ToUpper(CultureInfo.InvariantCulture));
        Add(Item);
      }
    }

    private void ParseBodyStructure() {
      foreach (Imap4FetchItem Item in this) {
        // BODY with no section is renamed BODYSTRUCTURE; other sections lose their brackets.
        if (Item.Name == "BODY") {
          if (StringUtils.IsEmpty(Item.Section)) {
            Item.Name = "BODYSTRUCTURE";
          }
          else {
            Item.Section = StringUtils.ExtractQuotedString(Item.Section, '[', ']');
          }
        }
        else
        if (Item.Name == "BODY.PEEK") {
          Item.Section = StringUtils.ExtractQuotedString(Item.Section, '[', ']');
        }
      }
    }

    private void ParseMacros() {
      // Runs backwards so RemoveAt leaves the unvisited lower indices in place; expanded items are
      // appended past the scan start and never examined.
      for (int Index = Count - 1; Index > -1; Index--) {
        Imap4FetchItem Item = this[Index];
        if (Item.Name == "ALL") {
          RemoveAt(Index);
          Add(new Imap4FetchItem("FLAGS"));
          Add(new Imap4FetchItem("INTERNALDATE"));
          Add(new Imap4FetchItem("RFC822.SIZE"));
          Add(new Imap4FetchItem("ENVELOPE"));
        }
        else
        if (Item.Name == "FAST") {
          RemoveAt(Index);
          Add(new Imap4FetchItem("FLAGS"));
          Add(new Imap4FetchItem("INTERNALDATE"));
          Add(new Imap4FetchItem("RFC822.SIZE"));
        }
        else
        if (Item.Name == "FULL") {
          RemoveAt(Index);
          Add(new Imap4FetchItem("FLAGS"));
          Add(new Imap4FetchItem("INTERNALDATE"));
          Add(new Imap4FetchItem("RFC822.SIZE"));
          Add(new Imap4FetchItem("ENVELOPE"));
          // ParseBodyStructure has already run, so this BODY stays BODY and is not renamed.
          Add(new Imap4FetchItem("BODY"));
        }
      }
    }

    public virtual void Parse(string source) {
      // Clearing first makes a reused list hold only the new command's items.
      Clear();
      ParseDataItems(source);
      ParseBodyStructure();
      ParseMacros();
    }

    public void Add(Imap4FetchItem item) {
      List.Add(item);
    }

    public Imap4FetchItem this[int index] {
      get { return (Imap4FetchItem)InnerList[index]; }
    }
  }
}
