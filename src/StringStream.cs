namespace Expand.Net
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// A memory stream whose content can be read back as text. Text is stored with the system's
	/// default encoding.
	/// </summary>
	public class StringStream : MemoryStream
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="StringStream"/> class holding text; the
		/// position is left at 0.
		/// </summary>
		public StringStream(string text)
		{
			byte[] buffer = Encoding.Default.GetBytes(text);
			Write(buffer, 0, buffer.Length);
			Position = 0;
		}

		/// <summary>
		/// Gets the whole content as text.
		/// </summary>
		public string DataString
		{
			get { return Encoding.Default.GetString(GetBuffer(), 0, (int)Length); }
		}
	}
}
