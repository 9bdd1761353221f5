using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Expand.Net
{
	/// <summary>
	/// Represents a mail message (RFC 5322, MIME): builds the message source from the header
	/// properties and the bodies, and parses a message source back into them
	/// </summary>
	public class MailMessage : Component, ISupportInitialize
	{
		/// <summary>
		/// Content-Transfer-Encoding names, indexed by EncodeMethod
		/// </summary>
		public static readonly string[] EncodingMap = {"7bit", "quoted-printable", "base64", "x-uuencode", "8bit"};

		private static readonly object saveAttachment = new object();
		private static readonly object loadAttachment = new object();
		private static readonly object dataAdded = new object();
		private static readonly object encodingProgress = new object();

		private static readonly string[] Months = {"jan", "feb", "mar", "apr", "may", "jun", 
			"jul", "aug", "sep", "oct", "nov", "dec"};
		private static readonly string[] ZoneNames = {"EDT", "EST", "CDT", "CST", "MDT", "MST", "PDT", "PST"};
		private static readonly int[] ZoneHours = {-4, -5, -5, -6, -6, -7, -7, -8};
		private static readonly Regex EncodedWord = new Regex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=");
		private static readonly Regex UUBegin = new Regex(@"^begin [0-7]{3,4} (.+)$");

		private MessageBodyList bodies;
		private string charSet;
		private int charsPerLine;
		private EncodeMethod encoding;
		private MessageFormat messageFormat;
		private string contentType;
		private string contentSubType;
		private string boundary;
		private bool isParse;
		private string defaultFileNameChar;
		private bool includeRfc822Header;
		private EmailAddressItem from;
		private EmailAddressList toList;
		private EmailAddressList ccList;
		private EmailAddressList bccList;
		private string subject;
		private DateTime date;
		private string messageID;
		private MessagePriority priority;
		private string[] references;
		private string[] newsGroups;

		private static string EncodeWord(string text, string charSet, bool base64)
		{
			byte[] b = Translator.GetBytes(text, charSet);
			if (base64)
				return Convert.ToBase64String(b);
			StringBuilder result = new StringBuilder();
			foreach (byte c in b)
			{
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || "!*+-/".IndexOf((char)c) >= 0)
					result.Append((char)c);
				else if (c == ' ')
					result.Append('_');
				else
					result.Append(String.Format("={0:X2}", c));
			}
			return result.ToString();
		}

		private static string DecodeWord(Match word)
		{
			string charSet = word.Groups[1].Value;
			// RFC 2231 allows a language after the charset: "utf-8*en".
			if (charSet.IndexOf('*') > 0)
				charSet = charSet.Substring(0, charSet.IndexOf('*'));
			MemoryStream data = new MemoryStream();
			try
			{
				if (word.Groups[2].Value.ToUpper(CultureInfo.InvariantCulture) == "B")
					Encoder.Decode(word.Groups[3].Value, data, EncodeMethod.Base64);
				else
					Encoder.Decode(word.Groups[3].Value.Replace("_", "=20"), data, EncodeMethod.QuotedPrintable);
			}
			catch (EncoderError)
			{
				return word.Value;
			}
			return Translator.GetString(data.ToArray(), charSet);
		}

		private static TimeSpan GetZoneOffset(string zone)
		{
			if (zone.Length == 5 && (zone[0] == '+' || zone[0] == '-'))
			{
				TimeSpan result = new TimeSpan(Int32.Parse(zone.Substring(1, 2), CultureInfo.InvariantCulture), 
					Int32.Parse(zone.Substring(3, 2), CultureInfo.InvariantCulture), 0);
				return zone[0] == '-' ? result.Negate() : result;
			}
			// UT, GMT, Z and unknown names count as UTC.
			int i = Array.IndexOf(ZoneNames, zone.ToUpper(CultureInfo.InvariantCulture));
			return i < 0 ? TimeSpan.Zero : TimeSpan.FromHours(ZoneHours[i]);
		}

		private static string DateTimeToMailTime(DateTime value)
		{
			if (value.Kind == DateTimeKind.Utc)
				value = value.ToLocalTime();
			TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(value);
			return value.ToString("ddd, d MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + 
				(offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm");
		}

		private static void ParseEmailList(EmailAddressList list, string value, string charSet)
		{
			list.EmailAddresses = value;
			foreach (EmailAddressItem item in list)
				item.Name = DecodeField(item.Name, charSet);
		}

		private string EncodeEmail(EmailAddressItem item)
		{
			return new EmailAddressItem(EncodeField(item.Name, CharSet, Encoding, CharsPerLine), item.Email).FullAddress;
		}

		private string EncodeEmailList(EmailAddressList list)
		{
			StringCollectionEx result = new StringCollectionEx();
			foreach (EmailAddressItem item in list)
				result.Add(EncodeEmail(item));
			return result.ToString(", ");
		}

		private void ParseHeader(DataStringCollection source)
		{
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, source, fields);
			ParseContentType(source, fields);
			encoding = (EncodeMethod)Math.Max(0, Array.IndexOf(EncodingMap, HeaderFieldList.GetHeaderFieldValue(
				source, fields, "Content-Transfer-Encoding").ToLower(CultureInfo.InvariantCulture)));
			from = new EmailAddressItem(HeaderFieldList.GetHeaderFieldValue(source, fields, "From"));
			from.Name = DecodeField(from.Name, CharSet);
			ParseEmailList(toList, HeaderFieldList.GetHeaderFieldValue(source, fields, "To"), CharSet);
			ParseEmailList(ccList, HeaderFieldList.GetHeaderFieldValue(source, fields, "Cc"), CharSet);
			ParseEmailList(bccList, HeaderFieldList.GetHeaderFieldValue(source, fields, "Bcc"), CharSet);
			subject = DecodeField(HeaderFieldList.GetHeaderFieldValue(source, fields, "Subject"), CharSet);
			messageID = HeaderFieldList.GetHeaderFieldValue(source, fields, "Message-ID");
			references = StringUtils.ExtractWords(HeaderFieldList.GetHeaderFieldValue(source, fields, "References"), 
				new char[] {' ', '\t'});
			newsGroups = StringUtils.ExtractWords(HeaderFieldList.GetHeaderFieldValue(source, fields, "Newsgroups"), 
				new char[] {',', ' ', '\t'});
			// X-Priority is 1 (highest) to 5 (lowest); 3 or none is normal.
			string s = HeaderFieldList.GetHeaderFieldValue(source, fields, "X-Priority");
			if (s.Length > 0 && s[0] >= '1' && s[0] <= '5')
				priority = s[0] < '3' ? MessagePriority.High : s[0] > '3' ? MessagePriority.Low : MessagePriority.Normal;
			s = HeaderFieldList.GetHeaderFieldValue(source, fields, "Date");
			try
			{
				if (s.Length > 0)
					date = MailTimeToDateTime(s);
			}
			catch (Exception)
			{
				// A date that cannot be read leaves Date at its default.
			}
		}

		/// <returns>True when the data ends with a line break.</returns>
		private bool AddBodyData(DataStringCollection source, MessageBody body)
		{
			using (Stream data = body.GetData())
				return (source.LoadFromStream(data) == 0) && (data.Length > 0);
		}

		private static void AddLine(Stream data, byte[] line)
		{
			data.Write(line, 0, line.Length);
			data.WriteByte(13);
			data.WriteByte(10);
		}

		private void ParseBodyData(MessageBody body, DataStringCollection source, int start, int end)
		{
			MemoryStream data = new MemoryStream();
			for (int i = start; i < end; i++)
				AddLine(data, source.GetData(i));
			data.Position = 0;
			body.AddData(data, Math.Max(end - start, 0));
		}

		private void ParseBody(MessageBody body, int start, int headerEnd, int end, DataStringCollection source, 
			HeaderFieldList fields, bool ownHeader)
		{
			body.ParseBodyHeader(headerEnd + 1, source, fields);
			// The header of a single body is the message header, which is not repeated as the body's own.
			if (ownHeader)
			{
				ParseAllHeaders(start, source, body.RawHeader);
				body.ExtraFields = ParseExtraFields(body.RawHeader, body.KnownFields);
			}
			body.rawStart = start;
			body.encodedStart = headerEnd + 1;
			ParseBodyData(body, source, headerEnd + 1, end);
		}

		private void ParsePart(DataStringCollection source, int start, int end)
		{
			HeaderFieldList fields = new HeaderFieldList();
			int headerEnd = Math.Min(HeaderFieldList.GetHeaderFieldList(start, source, fields), end);
			MessageBody body = CreateBody(Bodies, 
				HeaderFieldList.GetHeaderFieldValueItem(HeaderFieldList.GetHeaderFieldValue(source, fields, "Content-Type"), ""), 
				HeaderFieldList.GetHeaderFieldValueItem(HeaderFieldList.GetHeaderFieldValue(source, fields, "Content-Disposition"), ""));
			ParseBody(body, start, headerEnd, end, source, fields, true);
		}

		private void ParseMultiPartBodies(DataStringCollection source)
		{
			// Lines before the first delimiter (the preamble) and after the closing one are skipped.
			string delimiter = "--" + Boundary;
			int partStart = -1;
			for (int i = 0; i <= source.Count; i++)
			{
				string line = i < source.Count ? source[i].TrimEnd() : null;
				bool isLast = line == null || line == delimiter + "--";
				if (! isLast && line != delimiter)
					continue;
				if (partStart >= 0)
					ParsePart(source, partStart, i);
				if (isLast)
					break;
				partStart = i + 1;
			}
		}

		private bool ParseUUEncodedBodies(DataStringCollection source, HeaderFieldList fields, int start)
		{
			int i = start;
			while (i < source.Count && ! UUBegin.IsMatch(source[i]))
				i++;
			if (i == source.Count)
				return false;
			// The text around the begin/end blocks becomes the first body, each block an attachment.
			messageFormat = MessageFormat.UUEncode;
			MessageBody text = CreateBody(Bodies, "text/plain", string.Empty);
			text.ParseBodyHeader(start, source, fields);
			text.encodedStart = start;
			MemoryStream data = new MemoryStream();
			int lines = 0;
			for (i = start; i < source.Count; i++)
			{
				Match match = UUBegin.Match(source[i]);
				if (match.Success)
				{
					int end = i + 1;
					while (end < source.Count && source[end].TrimEnd() != "end")
						end++;
					AttachmentBody attachment = (AttachmentBody)CreateBody(Bodies, "application/octet-stream", "attachment");
					attachment.FileName = FileUtils.NormalizeWin32Path(match.Groups[1].Value.Trim(), DefaultFileNameChar);
					attachment.rawStart = i;
					attachment.encodedStart = i + 1;
					ParseBodyData(attachment, source, i + 1, end);
					i = end;
					continue;
				}
				AddLine(data, source.GetData(i));
				lines++;
			}
			data.Position = 0;
			text.AddData(data, lines);
			return true;
		}

		/// <summary>
		/// Creates the bodies and the address lists and clears the message
		/// </summary>
		protected virtual void Init()
		{
			bodies = new MessageBodyList(this);
			toList = new EmailAddressList();
			ccList = new EmailAddressList();
			bccList = new EmailAddressList();
			charsPerLine = 76;
			defaultFileNameChar = "_";
			includeRfc822Header = true;
			Clear();
		}

		/// <summary>
		/// Writes the Content-Type field: for several parts the multipart type with the boundary,
		/// for a single part the header fields of that part
		/// </summary>
		protected virtual void AssignContentType(DataStringCollection source)
		{
			if (IsMultiPartContent)
			{
				string type = ContentType.ToLower(CultureInfo.InvariantCulture).StartsWith("multipart/") ? 
					ContentType : "multipart/mixed";
				if (StringUtils.IsEmpty(ContentSubType))
					HeaderFieldList.AddHeaderArrayField(source, new string[] {type, "boundary=\"" + Boundary + "\""}, 
						"Content-Type", ";");
				else
					HeaderFieldList.AddHeaderArrayField(source, new string[] {type, "type=\"" + ContentSubType + "\"", 
						"boundary=\"" + Boundary + "\""}, "Content-Type", ";");
			}
			else if (Bodies.Count > 0)
				Bodies[0].AssignBodyHeader(source);
		}

		/// <summary>
		/// Reads the content type, its "type" parameter, the boundary and the charset
		/// </summary>
		protected virtual void ParseContentType(DataStringCollection source, HeaderFieldList fieldList)
		{
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type");
			contentType = HeaderFieldList.GetHeaderFieldValueItem(s, string.Empty);
			contentSubType = HeaderFieldList.GetHeaderFieldValueItem(s, "type=");
			boundary = HeaderFieldList.GetHeaderFieldValueItem(s, "boundary=");
			s = HeaderFieldList.GetHeaderFieldValueItem(s, "charset=");
			if (! StringUtils.IsEmpty(s))
				charSet = s;
		}

		/// <summary>
		/// True when the bodies are written and read as parts separated by the boundary: with
		/// several bodies or a boundary, unless the message format is UUEncode
		/// </summary>
		protected virtual bool HasMultiPartContent()
		{
			return MessageFormat != MessageFormat.UUEncode && (Bodies.Count > 1 || ! StringUtils.IsEmpty(Boundary));
		}

		/// <summary>
		/// Creates a part for the content type and disposition and adds it to bodies
		/// </summary>
		protected virtual MessageBody CreateBody(MessageBodyList bodies, string contentType, string disposition)
		{
			string type = contentType.ToLower(CultureInfo.InvariantCulture);
			bool isAttachment = String.Compare("attachment", disposition, true, CultureInfo.InvariantCulture) == 0;
			MessageBody result;
			if (type.StartsWith("multipart/"))
				result = new MultipartBody();
			else if (! isAttachment && (type.Length == 0 || type.StartsWith("text/")))
				result = new TextBody();
			else if (! isAttachment && type.StartsWith("image/"))
				result = new ImageBody();
			else
				result = new AttachmentBody();
			bodies.Add(result);
			return result;
		}

		/// <summary>
		/// Creates the body of a message that is not multipart, from the fields of its header
		/// </summary>
		protected virtual MessageBody CreateSingleBody(DataStringCollection source, MessageBodyList bodies)
		{
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, source, fields);
			return CreateBody(bodies, ContentType, HeaderFieldList.GetHeaderFieldValueItem(
				HeaderFieldList.GetHeaderFieldValue(source, fields, "Content-Disposition"), string.Empty));
		}

		/// <summary>
		/// Copies the header lines from start up to the empty line into rawHeader and returns the
		/// index of that line
		/// </summary>
		protected int ParseAllHeaders(int start, IList source, StringCollectionEx rawHeader)
		{
			int i = start;
			for (; i < source.Count && ((string)source[i]).Length > 0; i++)
				rawHeader.Add((string)source[i]);
			return i;
		}

		/// <summary>
		/// Returns the lines of the fields in rawHeader whose names are not in knownFields
		/// </summary>
		protected string[] ParseExtraFields(StringCollectionEx rawHeader, StringCollectionEx knownFields)
		{
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, rawHeader, fields);
			StringCollectionEx result = new StringCollectionEx();
			foreach (HeaderField field in fields)
			{
				if (knownFields.Contains(field.Name, true))
					continue;
				result.Add(rawHeader[field.Index]);
				for (int i = field.Index + 1; i < rawHeader.Count && HeaderFieldList.IsContinuation(rawHeader[i]); i++)
					result.Add(rawHeader[i]);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Raises the SaveAttachment event
		/// </summary>
		protected internal virtual void OnSaveAttachment(GetBodyStreamEventArgs e)
		{
			GetBodyStreamEventHandler handler = (GetBodyStreamEventHandler)Events[saveAttachment];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises the LoadAttachment event
		/// </summary>
		protected internal virtual void OnLoadAttachment(GetBodyStreamEventArgs e)
		{
			GetBodyStreamEventHandler handler = (GetBodyStreamEventHandler)Events[loadAttachment];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises the DataAdded event
		/// </summary>
		protected internal virtual void OnDataAdded(BodyDataAddedEventArgs e)
		{
			BodyDataAddedEventHandler handler = (BodyDataAddedEventHandler)Events[dataAdded];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises the EncodingProgress event
		/// </summary>
		protected internal virtual void OnEncodingProgress(BodyEncodingProgressEventArgs e)
		{
			BodyEncodingProgressEventHandler handler = (BodyEncodingProgressEventHandler)Events[encodingProgress];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Disposes the bodies
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && bodies != null)
			{
				bodies.Dispose();
				bodies = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Writes the header: the RFC 5322 fields when IncludeRfc822Header is set, the content
		/// fields, and the empty line that ends the header
		/// </summary>
		internal void InternalAssignHeader(DataStringCollection source)
		{
			if (IncludeRfc822Header)
			{
				HeaderFieldList.AddHeaderField(source, "From", EncodeEmail(From));
				HeaderFieldList.AddHeaderField(source, "To", EncodeEmailList(ToList));
				HeaderFieldList.AddHeaderField(source, "Cc", EncodeEmailList(CcList));
				HeaderFieldList.AddHeaderField(source, "Bcc", EncodeEmailList(BccList));
				HeaderFieldList.AddHeaderField(source, "Subject", EncodeField(Subject, CharSet, Encoding, CharsPerLine));
				HeaderFieldList.AddHeaderField(source, "Date", DateTimeToMailTime(Date));
				HeaderFieldList.AddHeaderField(source, "Message-ID", MessageID);
				if (Priority != MessagePriority.Normal)
					HeaderFieldList.AddHeaderField(source, "X-Priority", Priority == MessagePriority.High ? "1" : "5");
				if (NewsGroups != null)
					HeaderFieldList.AddHeaderField(source, "Newsgroups", String.Join(",", NewsGroups));
				if (References != null)
					HeaderFieldList.AddHeaderField(source, "References", String.Join(" ", References));
				if (MessageFormat == MessageFormat.Mime)
					HeaderFieldList.AddHeaderField(source, "MIME-Version", "1.0");
			}
			if (MessageFormat != MessageFormat.UUEncode)
			{
				if (IsMultiPartContent)
					GenerateBoundary();
				AssignContentType(source);
				if (! IsMultiPartContent)
					HeaderFieldList.InsertHeaderFieldIfNeed(source, "Content-Transfer-Encoding", EncodingMap[(int)Encoding]);
			}
			if (source.Count == 0 || source[source.Count - 1].Length > 0)
				source.Add(string.Empty);
		}

		/// <summary>
		/// Writes the bodies: each part after a boundary line with its own header, or the single
		/// body; in the UUEncode format the attachments follow as begin/end blocks
		/// </summary>
		internal void InternalAssignBodies(DataStringCollection source)
		{
			if (IsMultiPartContent)
			{
				foreach (MessageBody body in Bodies)
				{
					source.Add("--" + Boundary);
					body.AssignBodyHeader(source);
					if (source[source.Count - 1].Length > 0)
						source.Add(string.Empty);
					// The CRLF before a boundary is the delimiter's (RFC 2046, 5.1.1), so data that
					// ends with a line break gets one more.
					if (AddBodyData(source, body))
						source.Add(string.Empty);
				}
				source.Add("--" + Boundary + "--");
				return;
			}
			foreach (MessageBody body in Bodies)
			{
				bool isBlock = body is AttachmentBody && MessageFormat == MessageFormat.UUEncode;
				if (isBlock)
					source.Add("begin 644 " + Utils.ExtractFileName(((AttachmentBody)body).FileName));
				AddBodyData(source, body);
				if (isBlock)
					source.Add("end");
			}
		}

		/// <summary>
		/// Parses the bodies of source: the parts between boundary lines, or the single body after
		/// the header, or the text and begin/end blocks of a uuencoded message
		/// </summary>
		internal void ParseBodies(DataStringCollection source)
		{
			bool oldParse = isParse;
			isParse = true;
			try
			{
				if (IsMultiPartContent)
				{
					ParseMultiPartBodies(source);
					return;
				}
				HeaderFieldList fields = new HeaderFieldList();
				int headerEnd = HeaderFieldList.GetHeaderFieldList(0, source, fields);
				if (! ParseUUEncodedBodies(source, fields, headerEnd + 1))
					ParseBody(CreateSingleBody(source, Bodies), 0, headerEnd, source.Count, source, fields, false);
			}
			finally
			{
				isParse = oldParse;
			}
		}

		/// <summary>
		/// Sets the boundary that separates the parts
		/// </summary>
		internal void SetBoundary(string value)
		{
			boundary = value;
		}

		/// <summary>
		/// Sets a new unique boundary. "=_" never starts a base64 or quoted-printable line.
		/// </summary>
		internal void GenerateBoundary()
		{
			SetBoundary("=_NextPart_" + Guid.NewGuid().ToString("N"));
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public MailMessage()
		{
			Init();
		}

		/// <summary>
		/// Clears the header fields and the bodies
		/// </summary>
		public virtual void Clear()
		{
			Bodies.Clear();
			charSet = "iso-8859-1";
			encoding = EncodeMethod.None;
			messageFormat = MessageFormat.Mime;
			contentType = "multipart/mixed";
			contentSubType = string.Empty;
			boundary = string.Empty;
			from = new EmailAddressItem();
			toList.Clear();
			ccList.Clear();
			bccList.Clear();
			subject = string.Empty;
			date = DateTime.Now;
			messageID = string.Empty;
			priority = MessagePriority.Normal;
			references = null;
			newsGroups = null;
		}

		/// <summary>
		/// Starts a batch of changes (ISupportInitialize); the message builds its source on demand,
		/// so there is nothing to hold back
		/// </summary>
		public void BeginInit()
		{
		}

		/// <summary>
		/// Ends a batch of changes (ISupportInitialize)
		/// </summary>
		public void EndInit()
		{
			Update();
		}

		/// <summary>
		/// Tells the message that it or one of its bodies changed; the source is built on demand,
		/// so there is nothing to refresh
		/// </summary>
		public void Update()
		{
		}

		/// <summary>
		/// Parses a whole message
		/// </summary>
		public void LoadMessage(DataStringCollection source)
		{
			LoadHeader(source);
			ParseBodies(source);
		}

		/// <summary>
		/// Parses the header of a message only
		/// </summary>
		public void LoadHeader(DataStringCollection source)
		{
			isParse = true;
			try
			{
				Clear();
				ParseHeader(source);
			}
			finally
			{
				isParse = false;
			}
		}

		/// <summary>
		/// Builds the message source into the list
		/// </summary>
		public void SaveMessage(DataStringCollection source)
		{
			InternalAssignHeader(source);
			InternalAssignBodies(source);
		}

		/// <summary>
		/// Encodes the text as RFC 2047 encoded words ("=?charset?Q?...?=", B for Base64) when it
		/// holds characters outside printable ASCII; E8Bit leaves it unchanged
		/// </summary>
		public static string EncodeField(string value, string charSet, EncodeMethod encoding, int charsPerLine)
		{
			bool needEncode = false;
			for (int i = 0; value != null && i < value.Length; i++)
				needEncode |= value[i] < ' ' || value[i] > '~';
			if (! needEncode || encoding == EncodeMethod.E8Bit)
				return value;
			bool base64 = encoding == EncodeMethod.Base64;
			string prefix = "=?" + charSet + (base64 ? "?B?" : "?Q?");
			StringCollectionEx words = new StringCollectionEx();
			int start = 0;
			while (start < value.Length)
			{
				// Each word takes as many characters as fit in charsPerLine - 1 (75, the RFC 2047 limit,
				// by default), but at least one.
				int end = start;
				string word = string.Empty;
				while (end < value.Length)
				{
					int next = end + (Char.IsHighSurrogate(value[end]) && end + 1 < value.Length ? 2 : 1);
					string s = EncodeWord(value.Substring(start, next - start), charSet, base64);
					if (end > start && prefix.Length + s.Length + 2 >= charsPerLine)
						break;
					word = s;
					end = next;
				}
				words.Add(prefix + word + "?=");
				start = end;
			}
			return words.ToString(" ");
		}

		/// <summary>
		/// Decodes the RFC 2047 encoded words in the text; blanks between two encoded words are
		/// dropped. The text around them is already decoded, so charSet is not needed for it.
		/// </summary>
		public static string DecodeField(string value, string charSet)
		{
			if (StringUtils.IsEmpty(value))
				return string.Empty;
			StringBuilder result = new StringBuilder();
			int pos = 0;
			foreach (Match word in EncodedWord.Matches(value))
			{
				string between = value.Substring(pos, word.Index - pos);
				if (pos == 0 || between.Trim().Length > 0)
					result.Append(between);
				result.Append(DecodeWord(word));
				pos = word.Index + word.Length;
			}
			return result.Append(value.Substring(pos)).ToString();
		}

		/// <summary>
		/// Decodes an address: "Name &lt;user@host&gt;" with the display name decoded
		/// </summary>
		public static string DecodeEmail(string value, string charSet)
		{
			EmailAddressItem item = new EmailAddressItem(value);
			item.Name = DecodeField(item.Name, charSet);
			return item.FullAddress;
		}

		/// <summary>
		/// Splits "Name &lt;user@host&gt;", "\"Name\" &lt;user@host&gt;" or "user@host (Name)" into
		/// the display name without quotes and the bare address
		/// </summary>
		public static void GetEmailAddressParts(string fullEmail, ref string name, ref string email)
		{
			string s = fullEmail == null ? string.Empty : fullEmail.Trim();
			int pos = s.LastIndexOf('<');
			int end;
			if (pos >= 0)
			{
				end = s.IndexOf('>', pos);
				email = (end < 0 ? s.Substring(pos + 1) : s.Substring(pos + 1, end - pos - 1)).Trim();
				name = s.Substring(0, pos).Trim();
			}
			else if ((pos = s.IndexOf('(')) >= 0)
			{
				end = s.LastIndexOf(')');
				name = (end > pos ? s.Substring(pos + 1, end - pos - 1) : s.Substring(pos + 1)).Trim();
				email = s.Substring(0, pos).Trim();
			}
			else
			{
				name = string.Empty;
				email = s;
			}
			if (name.Length > 1 && name[0] == '"' && name[name.Length - 1] == '"')
				name = Regex.Replace(name.Substring(1, name.Length - 2), @"\\(.)", "$1");
		}

		/// <summary>
		/// Converts a date of a Date header ("Tue, 1 Jul 2003 10:52:37 +0200") or an IMAP date
		/// ("01-Jul-2003 10:52:37 +0200") to local time. Throws FormatException on other text.
		/// </summary>
		public static DateTime MailTimeToDateTime(string value)
		{
			// Comments and the day of the week are dropped.
			string s = Regex.Replace(value, @"\([^)]*\)", " ");
			s = s.Substring(s.IndexOf(',') + 1);
			ArrayList words = new ArrayList(StringUtils.ExtractWords(s, new char[] {' ', '\t'}));
			if (words.Count > 0 && ((string)words[0]).IndexOf('-') > 0)
			{
				string[] parts = ((string)words[0]).Split('-');
				words.RemoveAt(0);
				words.InsertRange(0, parts);
			}
			if (words.Count < 4)
				throw new FormatException("Invalid date: " + value);
			string month = (string)words[1];
			int monthNo = Array.IndexOf(Months, month.Substring(0, Math.Min(3, month.Length)).ToLower(CultureInfo.InvariantCulture)) + 1;
			if (monthNo == 0)
				throw new FormatException("Invalid month: " + value);
			DateTime result = new DateTime(Utils.GetCorrectY2k(Int32.Parse((string)words[2], CultureInfo.InvariantCulture)), 
				monthNo, Int32.Parse((string)words[0], CultureInfo.InvariantCulture), 0, 0, 0, DateTimeKind.Utc);
			result += TimeSpan.Parse((string)words[3], CultureInfo.InvariantCulture);
			if (words.Count > 4)
				result -= GetZoneOffset((string)words[4]);
			return result.ToLocalTime();
		}

		/// <summary>
		/// Gets the bodies of the message
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MessageBodyList Bodies
		{
			get { return bodies; }
		}

		/// <summary>
		/// Gets or sets the message source lines; setting them parses the message
		/// </summary>
		[Browsable(false)]
		public string[] MessageSource
		{
			get
			{
				DataStringCollection source = new DataStringCollection(CharSet);
				SaveMessage(source);
				return source.ToArray();
			}
			set
			{
				DataStringCollection source = new DataStringCollection(CharSet);
				if (value != null)
					source.AddRange(value);
				LoadMessage(source);
			}
		}

		/// <summary>
		/// Gets or sets the charset of the header texts and of the text bodies that have none
		/// </summary>
		[DefaultValue("iso-8859-1")]
		public string CharSet
		{
			get { return charSet; }
			set { charSet = value; }
		}

		/// <summary>
		/// Gets or sets the greatest length of an encoded line
		/// </summary>
		[DefaultValue(76)]
		public int CharsPerLine
		{
			get { return charsPerLine; }
			set { charsPerLine = value; }
		}

		/// <summary>
		/// Gets or sets the encoding of a single-part message and the default of new parts
		/// </summary>
		[DefaultValue(EncodeMethod.None)]
		public EncodeMethod Encoding
		{
			get { return encoding; }
			set { encoding = value; }
		}

		/// <summary>
		/// Gets or sets the message format: MIME, or the text with uuencoded attachments
		/// </summary>
		[DefaultValue(MessageFormat.Mime)]
		public MessageFormat MessageFormat
		{
			get { return messageFormat; }
			set { messageFormat = value; }
		}

		/// <summary>
		/// Gets or sets the content type of the message; a multipart type for several parts
		/// </summary>
		[DefaultValue("multipart/mixed")]
		public string ContentType
		{
			get { return contentType; }
			set { contentType = value; }
		}

		/// <summary>
		/// Gets or sets the "type" parameter of the multipart content type (multipart/related)
		/// </summary>
		[DefaultValue("")]
		public string ContentSubType
		{
			get { return contentSubType; }
			set { contentSubType = value; }
		}

		/// <summary>
		/// Gets the boundary that separates the parts
		/// </summary>
		[Browsable(false)]
		public string Boundary
		{
			get { return boundary; }
		}

		/// <summary>
		/// Gets whether the bodies are parts separated by the boundary
		/// </summary>
		[Browsable(false)]
		public bool IsMultiPartContent
		{
			get { return HasMultiPartContent(); }
		}

		/// <summary>
		/// Gets whether the message is being parsed
		/// </summary>
		[Browsable(false)]
		public bool IsParse
		{
			get { return isParse; }
		}

		/// <summary>
		/// Gets or sets the text that replaces characters not allowed in the file names of parsed
		/// attachments
		/// </summary>
		[DefaultValue("_")]
		public string DefaultFileNameChar
		{
			get { return defaultFileNameChar; }
			set { defaultFileNameChar = value; }
		}

		/// <summary>
		/// Gets or sets whether the header holds the RFC 5322 fields (From, To, Subject, ...) and
		/// not only the content fields
		/// </summary>
		[DefaultValue(true)]
		public bool IncludeRfc822Header
		{
			get { return includeRfc822Header; }
			set { includeRfc822Header = value; }
		}

		/// <summary>
		/// Gets or sets the sender
		/// </summary>
		public EmailAddressItem From
		{
			get { return from; }
			set { from = value; }
		}

		/// <summary>
		/// Gets the recipients
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EmailAddressList ToList
		{
			get { return toList; }
		}

		/// <summary>
		/// Gets the carbon copy recipients
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EmailAddressList CcList
		{
			get { return ccList; }
		}

		/// <summary>
		/// Gets the blind carbon copy recipients
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EmailAddressList BccList
		{
			get { return bccList; }
		}

		/// <summary>
		/// Gets or sets the subject
		/// </summary>
		[DefaultValue("")]
		public string Subject
		{
			get { return subject; }
			set { subject = value; }
		}

		/// <summary>
		/// Gets or sets the date of the message
		/// </summary>
		public DateTime Date
		{
			get { return date; }
			set { date = value; }
		}

		/// <summary>
		/// Gets or sets the Message-ID field, "&lt;unique@host&gt;"
		/// </summary>
		[DefaultValue("")]
		public string MessageID
		{
			get { return messageID; }
			set { messageID = value; }
		}

		/// <summary>
		/// Gets or sets the priority (the X-Priority field)
		/// </summary>
		[DefaultValue(MessagePriority.Normal)]
		public MessagePriority Priority
		{
			get { return priority; }
			set { priority = value; }
		}

		/// <summary>
		/// Gets or sets the Message-IDs of the articles this one refers to
		/// </summary>
		[DefaultValue(null)]
		public string[] References
		{
			get { return references; }
			set { references = value; }
		}

		/// <summary>
		/// Gets or sets the newsgroups an article is posted to
		/// </summary>
		[DefaultValue(null)]
		public string[] NewsGroups
		{
			get { return newsGroups; }
			set { newsGroups = value; }
		}

		/// <summary>
		/// Occurs when a parsed attachment needs the stream its data is decoded into
		/// </summary>
		public event GetBodyStreamEventHandler SaveAttachment
		{
			add { Events.AddHandler(saveAttachment, value); }
			remove { Events.RemoveHandler(saveAttachment, value); }
		}

		/// <summary>
		/// Occurs when an attachment needs the stream its data is read from
		/// </summary>
		public event GetBodyStreamEventHandler LoadAttachment
		{
			add { Events.AddHandler(loadAttachment, value); }
			remove { Events.RemoveHandler(loadAttachment, value); }
		}

		/// <summary>
		/// Occurs when the decoded data of a parsed body is added
		/// </summary>
		public event BodyDataAddedEventHandler DataAdded
		{
			add { Events.AddHandler(dataAdded, value); }
			remove { Events.RemoveHandler(dataAdded, value); }
		}

		/// <summary>
		/// Occurs as a body is encoded
		/// </summary>
		public event BodyEncodingProgressEventHandler EncodingProgress
		{
			add { Events.AddHandler(encodingProgress, value); }
			remove { Events.RemoveHandler(encodingProgress, value); }
		}
	}
}
