namespace Expand.Net
{
	using System.IO;

	/// <summary>
	/// An HTTP request as the caller builds it: the header fields and the items of the body.
	/// </summary>
	public class HttpRequest
	{
		private HttpRequestHeader header;
		private HttpRequestItemList items;

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpRequest"/> class.
		/// </summary>
		public HttpRequest()
		{
			header = new HttpRequestHeader();
			items = new HttpRequestItemList();
		}

		/// <summary>
		/// Gets the header fields.
		/// </summary>
		public HttpRequestHeader Header
		{
			get { return header; }
		}

		/// <summary>
		/// Gets the header lines of the current Header: Accept, Content-Type with its charset,
		/// then the extra fields. Empty values and empty extra fields give no line, since an
		/// empty line would end the header.
		/// </summary>
		public string[] HeaderSource
		{
			get
			{
				StringCollectionEx result = new StringCollectionEx();
				if (!StringUtils.IsEmpty(header.Accept))
					result.Add("Accept: " + header.Accept);
				if (!StringUtils.IsEmpty(header.ContentType))
					result.Add("Content-Type: " + header.ContentType + (StringUtils.IsEmpty(header.CharSet) ? "" : "; charset=" + header.CharSet));
				if (header.ExtraFields != null)
				{
					foreach (string field in header.ExtraFields)
					{
						if (!StringUtils.IsEmpty(field))
							result.Add(field);
					}
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// Gets the items of the body.
		/// </summary>
		public HttpRequestItemList Items
		{
			get { return items; }
		}

		/// <summary>
		/// Gets a new stream with the body: the items one after another, encoded with the
		/// Header's CharSet.
		/// </summary>
		public Stream RequestSource
		{
			get
			{
				MemoryStream result = new MemoryStream();
				foreach (string text in items)
				{
					byte[] data = Translator.GetBytes(text, header.CharSet);
					result.Write(data, 0, data.Length);
				}
				result.Position = 0;
				return result;
			}
		}
	}
}
