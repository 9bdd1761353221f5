namespace Expand.Net
{
	using System;
	using System.Collections;
	using System.IO;

	/// <summary>
	/// Lines of text that also keep the bytes each line was loaded from, so that data passes
	/// through unchanged whatever CharSet decodes it. Lines added as strings are encoded with
	/// CharSet when their bytes are needed.
	/// </summary>
	/// <remarks>
	/// A line whose text is replaced, or that is moved by an insert or by a removal other than
	/// RemoveAt, is encoded from its text again.
	/// </remarks>
	public class DataStringCollection : StringCollectionEx
	{
		private string charSet;
		private ArrayList texts = new ArrayList();
		private ArrayList data = new ArrayList();
		private bool unfinished;

		/// <summary>
		/// Initializes a new instance of the <see cref="DataStringCollection"/> class.
		/// </summary>
		public DataStringCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataStringCollection"/> class.
		/// </summary>
		/// <param name="charSet">Character set of the lines.</param>
		public DataStringCollection(string charSet)
		{
			this.charSet = charSet;
		}

		/// <summary>
		/// Gets or sets the character set that turns bytes into lines and back (see Translator;
		/// empty means ASCII). Setting another one decodes the loaded lines again from their bytes.
		/// </summary>
		public string CharSet
		{
			get { return charSet; }
			set
			{
				if (charSet == value) return;
				charSet = value;
				Align();
				for (int i = 0; i < data.Count; i++)
				{
					if ((data[i] == null) || !ReferenceEquals(texts[i], base[i])) continue;
					string s = Translator.GetString((byte[])data[i], charSet);
					base[i] = s;
					texts[i] = s;
				}
			}
		}

		/// <summary>
		/// Removes a line with its bytes.
		/// </summary>
		public new void RemoveAt(int index)
		{
			Align();
			base.RemoveAt(index);
			texts.RemoveAt(index);
			data.RemoveAt(index);
		}

		/// <summary>
		/// Removes all lines.
		/// </summary>
		public new void Clear()
		{
			base.Clear();
			texts.Clear();
			data.Clear();
			unfinished = false;
		}

		/// <summary>
		/// Gets the bytes of a line, without its line end.
		/// </summary>
		public byte[] GetData(int index)
		{
			string s = base[index];
			if ((index < texts.Count) && ReferenceEquals(texts[index], s) && (data[index] != null))
				return (byte[])data[index];
			return Translator.GetBytes(s == null ? string.Empty : s, charSet);
		}

		/// <summary>
		/// Replaces the bytes of a line; its text is decoded from them.
		/// </summary>
		public void SetData(int index, byte[] value)
		{
			Align();
			string s = Translator.GetString(value, charSet);
			base[index] = s;
			texts[index] = s;
			data[index] = value;
		}

		/// <summary>
		/// Gets the number of bytes SaveToStream writes: every line plus CRLF.
		/// </summary>
		public long StringsSize
		{
			get
			{
				long result = 0;
				for (int i = 0; i < Count; i++)
				{
					result += GetData(i).Length + StringUtils.CrLf.Length;
				}
				return result;
			}
		}

		/// <summary>
		/// Adds the lines of a stream, from its position to its end. See
		/// <see cref="LoadFromStream(Stream, long, bool)"/>.
		/// </summary>
		public int LoadFromStream(Stream stream)
		{
			return LoadFromStream(stream, 0, false);
		}

		/// <summary>
		/// Adds count bytes (0 = up to the end) from the stream's position as lines; a line ends at
		/// LF, and a CR before it is dropped. Bytes after the last line end are added as a line too.
		/// With addToLastString, when the last load ended without a line end, the new bytes
		/// continue that unfinished line.
		/// </summary>
		/// <returns>The byte length of the unfinished last line; 0 when the data ended with a line
		/// end.</returns>
		public virtual int LoadFromStream(Stream stream, long count, bool addToLastString)
		{
			Align();
			MemoryStream mem = new MemoryStream();
			StreamUtils.Copy(stream, mem, count);
			byte[] buffer = mem.ToArray();

			if (addToLastString && unfinished && (Count > 0))
			{
				byte[] last = GetData(Count - 1);
				byte[] joined = new byte[last.Length + buffer.Length];
				Array.Copy(last, joined, last.Length);
				Array.Copy(buffer, 0, joined, last.Length, buffer.Length);
				buffer = joined;
				RemoveAt(Count - 1);
			}

			int start = 0;
			for (int i = 0; i < buffer.Length; i++)
			{
				if (buffer[i] != 10) continue;
				int end = ((i > start) && (buffer[i - 1] == 13)) ? i - 1 : i;
				AddData(buffer, start, end - start);
				start = i + 1;
			}
			unfinished = (start < buffer.Length);
			if (unfinished) AddData(buffer, start, buffer.Length - start);
			return buffer.Length - start;
		}

		/// <summary>
		/// Writes every line's bytes followed by CRLF.
		/// </summary>
		public void SaveToStream(Stream stream)
		{
			for (int i = 0; i < Count; i++)
			{
				byte[] line = GetData(i);
				stream.Write(line, 0, line.Length);
				stream.WriteByte(13);
				stream.WriteByte(10);
			}
		}

		/// <summary>
		/// Returns the lines joined with CRLF, without a line end after the last one.
		/// </summary>
		public override string ToString()
		{
			return ToString(StringUtils.CrLf);
		}

		private void AddData(byte[] buffer, int index, int count)
		{
			byte[] line = new byte[count];
			Array.Copy(buffer, index, line, 0, count);
			string s = Translator.GetString(line, charSet);
			texts.Add(s);
			data.Add(line);
			base.Add(s);
		}

		/// <summary>
		/// Brings the stored bytes in step after the base class or IList changed the count: the
		/// lines that still match keep their bytes, the others are encoded from their text.
		/// </summary>
		private void Align()
		{
			if (texts.Count == Count) return;
			int n = 0;
			while ((n < texts.Count) && (n < Count) && ReferenceEquals(texts[n], base[n])) n++;
			texts.RemoveRange(n, texts.Count - n);
			data.RemoveRange(n, data.Count - n);
			for (int i = n; i < Count; i++)
			{
				texts.Add(base[i]);
				data.Add(null);
			}
		}
	}
}
