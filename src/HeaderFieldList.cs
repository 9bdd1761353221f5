using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Expand.Net
{
	/// <summary>
	/// Implements a list of the header fields of a message or message part, and the helpers that
	/// read and write header lines
	/// </summary>
	public class HeaderFieldList : CollectionBase
	{
		// Header lines longer than this are folded at a blank
		private const int MaxLineLength = 76;

		internal static bool IsContinuation(string line)
		{
			return line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
		}

		private static string FoldLine(IList dest, string line, int start)
		{
			// Each piece ends before a blank, so unfolding gives the line back unchanged.
			while (line.Length > MaxLineLength)
			{
				int pos = line.LastIndexOfAny(new char[] {' ', '\t'}, MaxLineLength);
				if (pos <= start)
					pos = line.IndexOfAny(new char[] {' ', '\t'}, MaxLineLength);
				if (pos <= start)
					break;
				dest.Add(line.Substring(0, pos));
				line = line.Substring(pos);
				start = 0;
			}
			return line;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public HeaderFieldList()
		{
		}

		/// <summary>
		/// Add a field to list
		/// </summary>
		public void Add(HeaderField field)
		{
			List.Add(field);
		}

		/// <summary>
		/// Get field by its index
		/// </summary>
		public HeaderField this[int index]
		{
			get { return (HeaderField)InnerList[index]; }
		}

		/// <summary>
		/// Get the first field with the name, compared without regard to case; null when absent
		/// </summary>
		public HeaderField this[string name]
		{
			get
			{
				foreach (HeaderField field in InnerList)
				{
					if (String.Compare(field.Name, name, true, CultureInfo.InvariantCulture) == 0)
						return field;
				}
				return null;
			}
		}

		/// <summary>
		/// Fills list with the fields of the header that starts at line startFrom and returns the
		/// index of the empty line that ends it, or the line count when there is none
		/// </summary>
		public static int GetHeaderFieldList(int startFrom, IList source, HeaderFieldList list)
		{
			for (int i = startFrom; i < source.Count; i++)
			{
				string line = (string)source[i];
				if (line.Length == 0)
					return i;
				int pos = line.IndexOf(':');
				if (! IsContinuation(line) && pos > 0)
					list.Add(new HeaderField(line.Substring(0, pos).Trim(), i));
			}
			return source.Count;
		}

		/// <summary>
		/// Gets the unfolded value of the named field; "" when the field is absent
		/// </summary>
		public static string GetHeaderFieldValue(IList source, HeaderFieldList list, string name)
		{
			HeaderField field = list[name];
			return field == null ? string.Empty : GetHeaderFieldValue(source, field);
		}

		/// <summary>
		/// Gets the unfolded value of the field: the text after the colon, joined with its
		/// continuation lines
		/// </summary>
		public static string GetHeaderFieldValue(IList source, HeaderField field)
		{
			string line = (string)source[field.Index];
			StringBuilder result = new StringBuilder(line.Substring(line.IndexOf(':') + 1));
			for (int i = field.Index + 1; i < source.Count && IsContinuation((string)source[i]); i++)
				result.Append((string)source[i]);
			return result.ToString().Trim();
		}

		/// <summary>
		/// With item "" gets the main value before the first ';'; with a parameter name such as
		/// "charset=" gets that parameter's value without quotes, or "" when it is absent
		/// </summary>
		public static string GetHeaderFieldValueItem(string value, string item)
		{
			if (StringUtils.IsEmpty(value))
				return string.Empty;
			if (StringUtils.IsEmpty(item))
			{
				int end = value.IndexOf(';');
				return (end < 0 ? value : value.Substring(0, end)).Trim().Trim('"');
			}
			string lower = value.ToLower(CultureInfo.InvariantCulture);
			item = item.ToLower(CultureInfo.InvariantCulture);
			int pos = lower.IndexOf(item);
			while (pos >= 0)
			{
				// A parameter starts after ';' or a blank, so "name=" does not match "filename=".
				int prev = pos - 1;
				while (prev >= 0 && Char.IsWhiteSpace(value[prev]))
					prev--;
				if (prev < 0 || value[prev] == ';' || prev < pos - 1)
					break;
				pos = lower.IndexOf(item, pos + 1);
			}
			if (pos < 0)
				return string.Empty;
			string s = value.Substring(pos + item.Length).TrimStart();
			if (s.Length > 0 && s[0] == '"')
			{
				int end = s.IndexOf('"', 1);
				return end < 0 ? s.Substring(1) : s.Substring(1, end - 1);
			}
			int stop = s.IndexOfAny(new char[] {';', ' ', '\t'});
			return stop < 0 ? s : s.Substring(0, stop);
		}

		/// <summary>
		/// Adds the field "name: value", folded when it is long; nothing when value is empty
		/// </summary>
		public static void AddHeaderField(IList dest, string name, string value)
		{
			if (! StringUtils.IsEmpty(value))
				dest.Add(FoldLine(dest, name + ": " + value, name.Length + 1));
		}

		/// <summary>
		/// Adds the field with the items separated by delimiter, one item to a line:
		/// "name: item1;" then "\titem2"
		/// </summary>
		public static void AddHeaderArrayField(IList dest, string[] items, string name, string delimiter)
		{
			for (int i = 0; i < items.Length; i++)
			{
				string line = (i == 0 ? name + ": " : "\t") + items[i];
				if (i < items.Length - 1)
					line += delimiter;
				dest.Add(line);
			}
		}

		/// <summary>
		/// Adds "name: value" at the end of the header when the header has no such field
		/// </summary>
		public static void InsertHeaderFieldIfNeed(DataStringCollection list, string name, string value)
		{
			HeaderFieldList fields = new HeaderFieldList();
			int pos = GetHeaderFieldList(0, list, fields);
			if (fields[name] != null || StringUtils.IsEmpty(value))
				return;
			// The lines below are moved with their bytes, so 8-bit content stays unchanged.
			list.Add(string.Empty);
			for (int i = list.Count - 1; i > pos; i--)
				list.SetData(i, list.GetData(i - 1));
			list[pos] = name + ": " + value;
		}

		/// <summary>
		/// Removes every field with the name, with its continuation lines
		/// </summary>
		public static void RemoveHeaderField(DataStringCollection list, HeaderFieldList fields, string name)
		{
			for (int i = fields.Count - 1; i >= 0; i--)
			{
				if (String.Compare(fields[i].Name, name, true, CultureInfo.InvariantCulture) != 0)
					continue;
				int index = fields[i].Index;
				list.RemoveAt(index);
				while (index < list.Count && IsContinuation(list[index]))
					list.RemoveAt(index);
			}
		}
	}
}
