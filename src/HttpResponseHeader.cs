namespace Expand.Net
{
	/// <summary>
	/// The fields of an HTTP response header that the client reads.
	/// </summary>
	public class HttpResponseHeader
	{
		private string contentType;
		private string charSet;
		private long contentLength;
		private string transferEncoding;
		private string location;

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpResponseHeader"/> class.
		/// </summary>
		public HttpResponseHeader()
		{
			ParseHeader(new string[0]);
		}

		/// <summary>
		/// Replaces all values with those of the header lines; absent fields give "" and a
		/// ContentLength of -1.
		/// </summary>
		public void ParseHeader(string[] header)
		{
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, header, fields);
			string type = HeaderFieldList.GetHeaderFieldValue(header, fields, "Content-Type");
			contentType = HeaderFieldList.GetHeaderFieldValueItem(type, string.Empty);
			charSet = HeaderFieldList.GetHeaderFieldValueItem(type, "charset=");
			contentLength = StringUtils.StrToInt64Def(HeaderFieldList.GetHeaderFieldValue(header, fields, "Content-Length"), -1);
			transferEncoding = HeaderFieldList.GetHeaderFieldValue(header, fields, "Transfer-Encoding");
			location = HeaderFieldList.GetHeaderFieldValue(header, fields, "Location");
		}

		/// <summary>
		/// Gets the media type of the body, without its parameters.
		/// </summary>
		public string ContentType
		{
			get { return contentType; }
		}

		/// <summary>
		/// Gets the charset parameter of Content-Type.
		/// </summary>
		public string CharSet
		{
			get { return charSet; }
		}

		/// <summary>
		/// Gets the length of the body; -1 when the header gives none.
		/// </summary>
		public long ContentLength
		{
			get { return contentLength; }
		}

		/// <summary>
		/// Gets the Transfer-Encoding, such as "chunked".
		/// </summary>
		public string TransferEncoding
		{
			get { return transferEncoding; }
		}

		/// <summary>
		/// Gets the URL a redirect points to.
		/// </summary>
		public string Location
		{
			get { return location; }
		}
	}
}
