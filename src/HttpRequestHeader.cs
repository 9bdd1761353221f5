namespace Expand.Net
{
	/// <summary>
	/// The header fields of an HTTP request that the caller chooses; the client adds the request
	/// line, Host, User-Agent and Content-Length itself.
	/// </summary>
	public class HttpRequestHeader
	{
		private string accept;
		private string contentType;
		private string charSet;
		private string[] extraFields;

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpRequestHeader"/> class.
		/// </summary>
		public HttpRequestHeader()
		{
			accept = "*/*";
			contentType = string.Empty;
			charSet = string.Empty;
			extraFields = new string[0];
		}

		/// <summary>
		/// Gets or sets the media types the response may have; "*/*" by default.
		/// </summary>
		public string Accept
		{
			get { return accept; }
			set { accept = value; }
		}

		/// <summary>
		/// Gets or sets the media type of the request body.
		/// </summary>
		public string ContentType
		{
			get { return contentType; }
			set { contentType = value; }
		}

		/// <summary>
		/// Gets or sets the character set of the request body; its text items are encoded with it.
		/// </summary>
		public string CharSet
		{
			get { return charSet; }
			set { charSet = value; }
		}

		/// <summary>
		/// Gets or sets further header lines, each "Name: value".
		/// </summary>
		public string[] ExtraFields
		{
			get { return extraFields; }
			set { extraFields = value; }
		}
	}
}
