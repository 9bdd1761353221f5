using System;
using System.IO;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// Encodes and decodes data with the MIME transfer encodings: base64, quoted-printable,
	/// uuencode, and None/8bit, which copy the data unchanged.
	/// </summary>
	/// <remarks>
	/// Declared directly in Expand.Net so that it takes precedence over System.Text.Encoder in
	/// files that import System.Text.
	/// </remarks>
	public class Encoder : IDisposable
	{
		private const string Base64Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
		private const string HexChars = "0123456789ABCDEF";
		private const int UUBytesPerLine = 45;
		private const int MaxLineLength = 998;

		private EncodeMethod encodeMethod;
		private int charsPerLine;
		private bool suppressCrlf;

		/// <summary>
		/// Occurs as the data is encoded or decoded.
		/// </summary>
		public event EncoderProgressEventHandler Progress;

		/// <summary>
		/// Constructor
		/// </summary>
		public Encoder()
		{
			encodeMethod = EncodeMethod.None;
			charsPerLine = 76;
			suppressCrlf = false;
		}

		private void OnProgress(long bytesProceed, long totalBytes)
		{
			if (Progress != null)
				Progress(this, new EncoderProgressEventArgs(bytesProceed, totalBytes));
		}

		private static long GetLength(Stream stream)
		{
			return stream.CanSeek ? stream.Length - stream.Position : 0;
		}

		private void WriteLineBreak(Stream destination)
		{
			if (! suppressCrlf)
			{
				destination.WriteByte(13);
				destination.WriteByte(10);
			}
		}

		private static void WriteString(Stream destination, string s)
		{
			byte[] b = System.Text.Encoding.ASCII.GetBytes(s);
			destination.Write(b, 0, b.Length);
		}

		private void EncodeBase64(Stream source, Stream destination)
		{
			long total = GetLength(source);
			// A line holds whole groups of four characters, that is three source bytes per group.
			int bytesPerLine = Math.Max(charsPerLine / 4, 1) * 3;
			byte[] buffer = new byte[bytesPerLine];
			long proceed = 0;
			int read;
			bool first = true;
			while ((read = ReadBlock(source, buffer)) > 0)
			{
				if (! first)
					WriteLineBreak(destination);
				first = false;
				WriteString(destination, Convert.ToBase64String(buffer, 0, read));
				proceed += read;
				OnProgress(proceed, total);
			}
		}

		internal static int ReadBlock(Stream source, byte[] buffer)
		{
			int count = 0;
			int read;
			while (count < buffer.Length && (read = source.Read(buffer, count, buffer.Length - count)) > 0)
				count += read;
			return count;
		}

		private void DecodeBase64(Stream source, Stream destination)
		{
			long total = GetLength(source);
			long proceed = 0;
			int quantum = 0;
			int count = 0;
			bool padded = false;
			int b;
			while ((b = source.ReadByte()) >= 0)
			{
				proceed++;
				if (b == ' ' || b == '\t' || b == 13 || b == 10)
					continue;
				if (b == '=')
				{
					// Padding ends the data; a group of two or three characters still yields its bytes.
					padded = true;
					continue;
				}
				int value = Base64Chars.IndexOf((char)b);
				if (value < 0 || padded)
					throw new EncoderError(EncoderError.ErrorWrongSymbols);
				quantum = (quantum << 6) | value;
				if (++count == 4)
				{
					destination.WriteByte((byte)(quantum >> 16));
					destination.WriteByte((byte)(quantum >> 8));
					destination.WriteByte((byte)quantum);
					quantum = 0;
					count = 0;
				}
				if (proceed % 4096 == 0)
					OnProgress(proceed, total);
			}
			if (count == 1)
				throw new EncoderError(EncoderError.ErrorWrongSymbols);
			if (count == 2)
				destination.WriteByte((byte)(quantum >> 4));
			else if (count == 3)
			{
				destination.WriteByte((byte)(quantum >> 10));
				destination.WriteByte((byte)(quantum >> 2));
			}
			OnProgress(proceed, total);
		}

		private void EncodeQuotedPrintable(Stream source, Stream destination)
		{
			long total = GetLength(source);
			long proceed = 0;
			StringBuilder line = new StringBuilder();
			int b = source.ReadByte();
			while (b >= 0)
			{
				int next = source.ReadByte();
				proceed++;
				if (b == 13 && next == 10)
				{
					// A hard line break; a space or tab before it is encoded, as RFC 2045 requires.
					FlushQuotedPrintableLine(destination, line, true);
					next = source.ReadByte();
					proceed++;
				}
				else
				{
					string s;
					if ((b >= 33 && b <= 126 && b != '=') || b == ' ' || b == '\t')
						s = ((char)b).ToString();
					else
						s = "=" + HexChars[b >> 4] + HexChars[b & 15];
					// A soft line break ("=" at the end) keeps each line within CharsPerLine.
					if (line.Length + s.Length > charsPerLine - 1)
					{
						line.Append('=');
						FlushQuotedPrintableLine(destination, line, false);
					}
					line.Append(s);
				}
				b = next;
				if (proceed % 4096 == 0)
					OnProgress(proceed, total);
			}
			if (line.Length > 0)
				WriteString(destination, EncodeTrailingSpace(line.ToString()));
			OnProgress(proceed, total);
		}

		private void FlushQuotedPrintableLine(Stream destination, StringBuilder line, bool hardBreak)
		{
			string s = line.ToString();
			WriteString(destination, hardBreak ? EncodeTrailingSpace(s) : s);
			WriteLineBreak(destination);
			line.Length = 0;
		}

		private static string EncodeTrailingSpace(string s)
		{
			if (s.Length > 0 && (s[s.Length - 1] == ' ' || s[s.Length - 1] == '\t'))
				return s.Substring(0, s.Length - 1) + (s[s.Length - 1] == ' ' ? "=20" : "=09");
			return s;
		}

		private void DecodeQuotedPrintable(Stream source, Stream destination)
		{
			long total = GetLength(source);
			long proceed = 0;
			bool first = true;
			bool softBreak = false;
			StreamReader reader = new StreamReader(source, System.Text.Encoding.GetEncoding("iso-8859-1"));
			// Unlike ReadLine, Split gives an empty last line after a final line break, so that
			// the break is kept.
			foreach (string text in reader.ReadToEnd().Split('\n'))
			{
				proceed += text.Length + 1;
				if (! first && ! softBreak)
				{
					destination.WriteByte(13);
					destination.WriteByte(10);
				}
				first = false;
				// Transport may add blanks at a line end; they are not part of the data.
				string line = text.TrimEnd('\r', ' ', '\t');
				softBreak = line.EndsWith("=");
				if (softBreak)
					line = line.Substring(0, line.Length - 1);
				for (int i = 0; i < line.Length; i++)
				{
					int hi, lo;
					if (line[i] == '=' && i + 2 < line.Length &&
						(hi = HexChars.IndexOf(char.ToUpperInvariant(line[i + 1]))) >= 0 &&
						(lo = HexChars.IndexOf(char.ToUpperInvariant(line[i + 2]))) >= 0)
					{
						destination.WriteByte((byte)((hi << 4) | lo));
						i += 2;
					}
					else
						destination.WriteByte((byte)line[i]);
				}
				OnProgress(Math.Min(proceed, total), total);
			}
		}

		private void EncodeUUE(Stream source, Stream destination)
		{
			long total = GetLength(source);
			long proceed = 0;
			byte[] buffer = new byte[UUBytesPerLine];
			int read;
			while ((read = ReadBlock(source, buffer)) > 0)
			{
				StringBuilder line = new StringBuilder();
				line.Append(UUChar(read));
				for (int i = 0; i < read; i += 3)
				{
					int quantum = (buffer[i] << 16) | ((i + 1 < read ? buffer[i + 1] : 0) << 8) | 
						(i + 2 < read ? buffer[i + 2] : 0);
					line.Append(UUChar(quantum >> 18)).Append(UUChar(quantum >> 12))
						.Append(UUChar(quantum >> 6)).Append(UUChar(quantum));
				}
				WriteString(destination, line.ToString());
				WriteLineBreak(destination);
				proceed += read;
				OnProgress(proceed, total);
			}
			// A line of length zero ends the data.
			WriteString(destination, "`");
		}

		private static char UUChar(int value)
		{
			value &= 63;
			return value == 0 ? '`' : (char)(value + 32);
		}

		private void DecodeUUE(Stream source, Stream destination)
		{
			long total = GetLength(source);
			long proceed = 0;
			string line;
			StreamReader reader = new StreamReader(source, System.Text.Encoding.ASCII);
			while ((line = reader.ReadLine()) != null)
			{
				proceed += line.Length + 2;
				line = line.TrimEnd();
				// The begin and end lines of a block are skipped when present.
				if (line.Length == 0 || line.StartsWith("begin ") || line == "end")
					continue;
				int count = (line[0] - 32) & 63;
				if (count == 0)
					break;
				for (int i = 1, written = 0; written < count; i += 4)
				{
					int quantum = 0;
					// Characters cut off at the line end count as zero.
					for (int j = 0; j < 4; j++)
					{
						char c = i + j < line.Length ? line[i + j] : '`';
						if (c < ' ' || c > '`')
							throw new EncoderError(EncoderError.ErrorWrongSymbols);
						quantum = (quantum << 6) | ((c - 32) & 63);
					}
					for (int j = 2; j >= 0 && written < count; j--, written++)
						destination.WriteByte((byte)(quantum >> (j * 8)));
				}
				OnProgress(Math.Min(proceed, total), total);
			}
		}

		private void Copy(Stream source, Stream destination)
		{
			long total = GetLength(source);
			StreamUtils.Copy(source, destination, 0);
			OnProgress(total, total);
		}

		/// <summary>
		/// Encodes source from its position into destination with EncodeMethod.
		/// </summary>
		public void Encode(Stream source, Stream destination)
		{
			switch (encodeMethod)
			{
				case EncodeMethod.Base64:
					EncodeBase64(source, destination);
					break;
				case EncodeMethod.QuotedPrintable:
					EncodeQuotedPrintable(source, destination);
					break;
				case EncodeMethod.UUEncode:
					EncodeUUE(source, destination);
					break;
				default:
					Copy(source, destination);
					break;
			}
		}

		/// <summary>
		/// Decodes source from its position into destination with EncodeMethod.
		/// Throws EncoderError on data that is not valid in that encoding.
		/// </summary>
		public void Decode(Stream source, Stream destination)
		{
			switch (encodeMethod)
			{
				case EncodeMethod.Base64:
					DecodeBase64(source, destination);
					break;
				case EncodeMethod.QuotedPrintable:
					DecodeQuotedPrintable(source, destination);
					break;
				case EncodeMethod.UUEncode:
					DecodeUUE(source, destination);
					break;
				default:
					Copy(source, destination);
					break;
			}
		}

		/// <summary>
		/// Encodes source from its position and returns the encoded text.
		/// </summary>
		public string Encode(Stream source)
		{
			MemoryStream destination = new MemoryStream();
			Encode(source, destination);
			return System.Text.Encoding.ASCII.GetString(destination.ToArray());
		}

		/// <summary>
		/// Decodes the encoded text into destination.
		/// </summary>
		public void Decode(string source, Stream destination)
		{
			Decode(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(source)), destination);
		}

		/// <summary>
		/// Chooses the encoding for data read from source's position, which is restored afterwards:
		/// None for 7-bit text with lines of at most 998 bytes, QuotedPrintable for text with a few
		/// 8-bit characters or long lines, Base64 for binary data.
		/// </summary>
		public EncodeMethod GetPreferredEncoding(Stream source)
		{
			long position = source.CanSeek ? source.Position : 0;
			long count = 0;
			long eightBit = 0;
			bool binary = false;
			int lineLength = 0;
			int maxLineLength = 0;
			int b;
			while ((b = source.ReadByte()) >= 0)
			{
				count++;
				if (b == 10 || b == 13)
					lineLength = 0;
				else
					maxLineLength = Math.Max(maxLineLength, ++lineLength);
				if (b > 127)
					eightBit++;
				else if (b == 0 || (b < 32 && b != 9 && b != 10 && b != 13))
					binary = true;
			}
			if (source.CanSeek)
				source.Position = position;
			if (binary || eightBit * 4 > count)
				return EncodeMethod.Base64;
			if (eightBit > 0 || maxLineLength > MaxLineLength)
				return EncodeMethod.QuotedPrintable;
			return EncodeMethod.None;
		}

		/// <summary>
		/// Chooses the encoding for text; see <see cref="GetPreferredEncoding(Stream)"/>.
		/// Characters above 127 count as 8-bit data.
		/// </summary>
		public EncodeMethod GetPreferredEncoding(string source)
		{
			byte[] b = new byte[source == null ? 0 : source.Length];
			for (int i = 0; i < b.Length; i++)
				b[i] = (byte)Math.Min((int)source[i], 255);
			return GetPreferredEncoding(new MemoryStream(b));
		}

		/// <summary>
		/// Decodes text with the method and returns the data as UTF-8 text.
		/// </summary>
		public static string Decode(string source, EncodeMethod method)
		{
			MemoryStream destination = new MemoryStream();
			Decode(source, destination, method);
			return System.Text.Encoding.UTF8.GetString(destination.ToArray());
		}

		/// <summary>
		/// Decodes text with the method into destination.
		/// </summary>
		public static void Decode(string source, Stream destination, EncodeMethod method)
		{
			using (Encoder encoder = new Encoder())
			{
				encoder.EncodeMethod = method;
				encoder.Decode(source, destination);
			}
		}

		/// <summary>
		/// Encodes the UTF-8 bytes of the text with the method, on a single line.
		/// </summary>
		public static string EncodeToString(string source, EncodeMethod method)
		{
			return EncodeToString(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(source)), method);
		}

		/// <summary>
		/// Encodes source from its position with the method, on a single line.
		/// </summary>
		public static string EncodeToString(Stream source, EncodeMethod method)
		{
			using (Encoder encoder = new Encoder())
			{
				encoder.EncodeMethod = method;
				encoder.SuppressCrlf = true;
				return encoder.Encode(source);
			}
		}

		/// <summary>
		/// Gets or sets the encoding that Encode and Decode use.
		/// </summary>
		public EncodeMethod EncodeMethod
		{
			get { return encodeMethod; }
			set { encodeMethod = value; }
		}

		/// <summary>
		/// Gets or sets the greatest length of an encoded line.
		/// </summary>
		public int CharsPerLine
		{
			get { return charsPerLine; }
			set { charsPerLine = value; }
		}

		/// <summary>
		/// Gets or sets whether encoded data is written without line breaks (as SASL needs).
		/// </summary>
		public bool SuppressCrlf
		{
			get { return suppressCrlf; }
			set { suppressCrlf = value; }
		}

		/// <summary>
		/// Releases the progress handlers.
		/// </summary>
		public void Dispose()
		{
			Progress = null;
		}
	}
}
