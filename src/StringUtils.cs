namespace Expand.Net
{
	using System;
	using System.Collections;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// String helpers shared by the clients, servers and message classes.
	/// </summary>
	public sealed class StringUtils
	{
		/// <summary>
		/// Line end used by every text protocol of the library.
		/// </summary>
		public const string CrLf = "\r\n";

		private StringUtils()
		{
		}

		/// <summary>
		/// True for null or "".
		/// </summary>
		public static bool IsEmpty(string s)
		{
			return (s == null) || (s.Length == 0);
		}

		public static bool IsNotEmpty(string s)
		{
			return !IsEmpty(s);
		}

		/// <summary>
		/// Parses an integer (surrounding blanks and a sign allowed); anything else, null included,
		/// gives defaultValue.
		/// </summary>
		public static int StrToIntDef(string s, int defaultValue)
		{
			int result;
			if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
				return result;
			return defaultValue;
		}

		public static long StrToInt64Def(string s, long defaultValue)
		{
			long result;
			if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
				return result;
			return defaultValue;
		}

		public static string UpperCase(string s)
		{
			return s.ToUpper(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Splits text into lines at CRLF, a lone CR or a lone LF. A line end at the very end adds
		/// no empty line; empty lines inside the text are kept. Null or "" gives no lines.
		/// </summary>
		public static string[] GetStringArray(string text)
		{
			ArrayList result = new ArrayList();
			if (IsEmpty(text)) return new string[0];
			int start = 0;
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				if ((c == '\r') || (c == '\n'))
				{
					result.Add(text.Substring(start, i - start));
					if ((c == '\r') && (i + 1 < text.Length) && (text[i + 1] == '\n')) i++;
					start = i + 1;
				}
				i++;
			}
			if (start < text.Length) result.Add(text.Substring(start));
			return (string[])result.ToArray(typeof(string));
		}

		/// <summary>
		/// Splits text at each delimiter; empty parts are dropped.
		/// </summary>
		public static string[] GetStringArray(string text, char delimiter)
		{
			return ExtractWords(text, delimiter);
		}

		/// <summary>
		/// Joins the items, each followed by CRLF. Null gives "".
		/// </summary>
		public static string GetStringsAsString(IList strings)
		{
			if (strings == null) return string.Empty;
			StringBuilder result = new StringBuilder();
			foreach (object s in strings)
			{
				result.Append(s);
				result.Append(CrLf);
			}
			return result.ToString();
		}

		/// <summary>
		/// Adds the lines of text (see GetStringArray) to list, after clearing it when clear is
		/// true.
		/// </summary>
		public static void AssignStringCollection(IList list, string text, bool clear)
		{
			if (clear) list.Clear();
			foreach (string line in GetStringArray(text))
			{
				list.Add(line);
			}
		}

		/// <summary>
		/// Splits at any of the delimiters; empty words (runs of delimiters) are dropped.
		/// </summary>
		public static string[] ExtractWords(string source, char[] delimiters)
		{
			if (IsEmpty(source)) return new string[0];
			return source.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
		}

		public static string[] ExtractWords(string source, char delimiter)
		{
			return ExtractWords(source, new char[] {delimiter});
		}

		/// <summary>
		/// Splits at spaces; words may be enclosed in double quotes, which are removed.
		/// </summary>
		public static string[] ExtractQuotedWords(string source)
		{
			return ExtractQuotedWords(source, ' ');
		}

		public static string[] ExtractQuotedWords(string source, char delimiter)
		{
			return ExtractQuotedWords(source, delimiter, new char[] {'"'}, new char[] {'"'}, false);
		}

		/// <summary>
		/// Splits source at delimiter outside quotes. openQuotes[i] opens a part closed by
		/// closeQuotes[i]; where they differ, nested pairs are counted, so "(A (B))" is one word.
		/// A quote that starts a word is removed with its closing partner unless keepQuotes is
		/// true; quotes inside a word always stay. Empty unquoted words are dropped, while an empty
		/// quoted word ("") is kept as "".
		/// </summary>
		/// <example>ExtractQuotedWords("\"\" \"*\"") gives "" and "*".</example>
		public static string[] ExtractQuotedWords(string source, char delimiter, char[] openQuotes, char[] closeQuotes, bool keepQuotes)
		{
			ArrayList result = new ArrayList();
			if (IsEmpty(source)) return new string[0];

			StringBuilder word = new StringBuilder();
			bool hasWord = false;
			int quote = -1;
			int depth = 0;
			bool stripQuote = false;

			foreach (char c in source)
			{
				if (quote > -1)
				{
					if ((c == closeQuotes[quote]) && (--depth == 0))
					{
						if (!stripQuote) word.Append(c);
						quote = -1;
						continue;
					}
					if ((c == openQuotes[quote]) && (openQuotes[quote] != closeQuotes[quote])) depth++;
					word.Append(c);
					continue;
				}
				if (c == delimiter)
				{
					if (hasWord) result.Add(word.ToString());
					word.Length = 0;
					hasWord = false;
					continue;
				}
				quote = Array.IndexOf(openQuotes, c);
				if (quote > -1)
				{
					depth = 1;
					stripQuote = !keepQuotes && !hasWord;
					if (!stripQuote) word.Append(c);
				}
				else
				{
					word.Append(c);
				}
				hasWord = true;
			}
			if (hasWord) result.Add(word.ToString());
			return (string[])result.ToArray(typeof(string));
		}

		/// <summary>
		/// Removes quote from both ends of s when s starts and ends with it; otherwise s is
		/// returned unchanged.
		/// </summary>
		public static string ExtractQuotedString(string s, char quote)
		{
			return ExtractQuotedString(s, quote, quote);
		}

		/// <summary>
		/// Removes openQuote and closeQuote from the ends of s, for example "(A B)" gives "A B";
		/// s is returned unchanged unless it has both.
		/// </summary>
		public static string ExtractQuotedString(string s, char openQuote, char closeQuote)
		{
			if ((s != null) && (s.Length > 1) && (s[0] == openQuote) && (s[s.Length - 1] == closeQuote))
				return s.Substring(1, s.Length - 2);
			return s;
		}

		/// <summary>
		/// Returns the run of digits that starts at startPos ("" when there is none).
		/// </summary>
		public static string ExtractNumeric(string s, int startPos)
		{
			int end = startPos;
			while ((end < s.Length) && char.IsDigit(s[end])) end++;
			return (startPos < end) ? s.Substring(startPos, end - startPos) : string.Empty;
		}
	}
}
