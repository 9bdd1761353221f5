namespace Expand.Net {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Text;

	/// <summary>
	/// HTTP client: sends a request with any method to a URL and reads the response, following
	/// redirects. Each request connects to the URL's server, or to the server in ProxySettings,
	/// and the connection is closed once the response has been read.
	/// </summary>
	public class Http: TcpClient {
		private const int MaxRedirects = 15;

		private HttpRequest request;
		private HttpResponseHeader responseHeader;
		private HttpProxySettings proxySettings;
		private HttpVersion httpVersion;
		private string userAgent;
		private int statusCode;
		private MemoryStream received;
		private int receivedPos;

		public Http() {
			this.request = new HttpRequest();
			this.responseHeader = new HttpResponseHeader();
			this.proxySettings = new HttpProxySettings();
			this.httpVersion = HttpVersion.Http1_1;
			this.userAgent = HttpUtils.InternetAgent;
			this.received = new MemoryStream();
		}

		protected override int GetDefaultPort() {
			return HttpUtils.DefaultHttpPort;
		}

		/// <summary>
		/// The request whose header and items the client sends.
		/// </summary>
		protected HttpRequest GetRequest() {
			return this.request;
		}

		/// <summary>
		/// The method a redirect is followed with: 307 repeats the request, the other redirects
		/// go on with GET.
		/// </summary>
		protected virtual string GetRedirectMethod(int statusCode, string method) {
			if(statusCode == (int)WebStatus.TemporaryRedirect) {
				return method;
			}

			return Method.Get;
		}

		protected virtual void InternalPut(string url, Stream source, out string[] responseHeader, Stream responseBody) {
			this.SendRequest(Method.Put, url, this.GetRequest().HeaderSource, source, out responseHeader, responseBody);
		}

		protected virtual void InternalDelete(string url, out string[] responseHeader) {
			this.SendRequest(Method.Delete, url, this.GetRequest().HeaderSource, null, out responseHeader, Stream.Null);
		}

		/// <summary>
		/// Uploads the source, from its position to its end, to the URL.
		/// </summary>
		public void Put(string url, Stream source) {
			string[] header;
			this.InternalPut(url, source, out header, Stream.Null);
		}

		public void Delete(string url) {
			string[] header;
			this.InternalDelete(url, out header);
		}

		/// <summary>
		/// Sends the request's header and items.
		/// </summary>
		public void SendRequest(string method, string url, HttpRequest request, out string[] responseHeader, Stream responseBody) {
			using(Stream source = request.RequestSource) {
				this.SendRequest(method, url, request.HeaderSource, source, out responseHeader, responseBody);
			}
		}

		/// <summary>
		/// Sends the header lines and the source, from its position to its end (null sends no
		/// body), and writes the response body to responseBody. Returns the response header lines,
		/// the status line first. A status of 400 or above raises HttpError.
		/// </summary>
		public void SendRequest(string method, string url, string[] header, Stream source, out string[] responseHeader, Stream responseBody) {
			if(source != null && !source.CanSeek) {
				var copy = new MemoryStream();
				StreamUtils.Copy(source, copy, 0);
				copy.Position = 0;
				source = copy;
			}

			long start = (source != null) ? source.Position : 0;

			for(int redirects = 0; ; redirects++) {
				Uri uri = new Uri(url);
				bool follow;

				this.OpenConnection(uri);

				try {
					if(source != null) {
						source.Position = start;
					}

					this.WriteRequest(method, uri, header, source);
					responseHeader = this.ReadResponseHeader();
					follow = redirects < MaxRedirects && IsRedirect(this.StatusCode) && !StringUtils.IsEmpty(this.ResponseHeader.Location);
					this.ReadResponseBody(method, follow ? Stream.Null : responseBody);
				}
				finally {
					this.Close();
				}

				if(!follow) {
					break;
				}

				string redirectMethod = this.GetRedirectMethod(this.StatusCode, method);

				if(redirectMethod != method) {
					source = null;
				}

				method = redirectMethod;
				url = new Uri(uri, this.ResponseHeader.Location).AbsoluteUri;
			}

			if(this.StatusCode >= (int)WebStatus.BadRequest) {
				throw new HttpError(responseHeader[0], this.StatusCode, responseHeader);
			}
		}

		private static bool IsRedirect(int statusCode) {
			return statusCode == (int)WebStatus.MovedPermanently || statusCode == (int)WebStatus.MovedTemporarily
				|| statusCode == (int)WebStatus.SeeOthers || statusCode == (int)WebStatus.TemporaryRedirect;
		}

		private void OpenConnection(Uri uri) {
			if(StringUtils.IsEmpty(this.ProxySettings.Server)) {
				this.Server = uri.Host;
				this.Port = uri.Port;
			}
			else {
				this.Server = this.ProxySettings.Server;
				this.Port = this.ProxySettings.Port;
			}

			this.received.SetLength(0);
			this.receivedPos = 0;
			this.Open();
		}

		private void WriteRequest(string method, Uri uri, string[] header, Stream source) {
			bool useProxy = !StringUtils.IsEmpty(this.ProxySettings.Server);
			var requestHeader = new StringBuilder();

			requestHeader.Append(method + " " + (useProxy ? uri.AbsoluteUri : uri.PathAndQuery)
				+ (this.HttpVersion == HttpVersion.Http1_0 ? " HTTP/1.0" : " HTTP/1.1") + EOL);
			requestHeader.Append("Host: " + uri.Authority + EOL);

			if(!StringUtils.IsEmpty(this.UserAgent)) {
				requestHeader.Append("User-Agent: " + this.UserAgent + EOL);
			}

			if(useProxy && !StringUtils.IsEmpty(this.ProxySettings.UserName)) {
				string userPass = this.ProxySettings.UserName + ":" + this.ProxySettings.Password;
				requestHeader.Append("Proxy-Authorization: Basic " + Convert.ToBase64String(Translator.GetBytes(userPass, this.DefaultCharSet)) + EOL);
			}

			if(header != null) {
				foreach(string field in header) {
					requestHeader.Append(field + EOL);
				}
			}

			if(source != null) {
				requestHeader.Append("Content-Length: " + (source.Length - source.Position) + EOL);
			}

			// The connection is closed after each response.
			requestHeader.Append("Connection: close" + EOL + EOL);

			using(var data = new MemoryStream(Translator.GetBytes(requestHeader.ToString(), this.DefaultCharSet))) {
				this.Connection.WriteData(data);
			}

			if(source != null) {
				this.Connection.WriteData(source);
			}
		}

		/// <summary>
		/// Reads more data from the connection into the received buffer; with untilClose, until
		/// the server closes the connection.
		/// </summary>
		private void ReadMore(bool untilClose) {
			this.received.Position = this.received.Length;
			this.Connection.IsReadUntilClose = untilClose;

			try {
				this.Connection.ReadData(this.received);
			}
			finally {
				this.Connection.IsReadUntilClose = false;
			}
		}

		private string ReadLine() {
			while(true) {
				byte[] data = this.received.GetBuffer();
				int end = Array.IndexOf(data, (byte)10, this.receivedPos, (int)this.received.Length - this.receivedPos);

				if(end > -1) {
					string line = Translator.GetString(data, this.receivedPos, end - this.receivedPos, this.DefaultCharSet);
					this.receivedPos = end + 1;
					return line.TrimEnd('\r');
				}

				this.ReadMore(false);
			}
		}

		/// <summary>
		/// Copies count bytes of the response to the stream; -1 copies all until the server closes
		/// the connection.
		/// </summary>
		private void ReadData(Stream data, long count) {
			if(count < 0) {
				this.ReadMore(true);
				count = this.received.Length - this.receivedPos;
			}

			while(count > 0) {
				if(this.receivedPos == this.received.Length) {
					this.ReadMore(false);
				}

				int size = (int)Math.Min(count, this.received.Length - this.receivedPos);
				data.Write(this.received.GetBuffer(), this.receivedPos, size);
				this.receivedPos += size;
				count -= size;
			}
		}

		/// <summary>
		/// Reads the status line and the header fields, and sets StatusCode and ResponseHeader.
		/// </summary>
		private string[] ReadResponseHeader() {
			var lines = new List<string>();
			string line = this.ReadLine();

			while(line.Length > 0) {
				lines.Add(line);
				line = this.ReadLine();
			}

			string[] result = lines.ToArray();
			string[] status = result[0].Split(' ');
			this.statusCode = (status.Length > 1) ? StringUtils.StrToIntDef(status[1], 0) : 0;
			this.responseHeader.ParseHeader(result);

			return result;
		}

		/// <summary>
		/// The body ends after Content-Length bytes, with the last chunk of a chunked body, or
		/// when the server closes the connection. Responses to HEAD, 204 and 304 have none.
		/// </summary>
		private void ReadResponseBody(string method, Stream body) {
			if(method == "HEAD" || this.StatusCode == 204 || this.StatusCode == 304) {
				return;
			}

			if(this.ResponseHeader.TransferEncoding.ToLowerInvariant().Contains("chunked")) {
				while(true) {
					string size = this.ReadLine();
					int pos = size.IndexOf(';');
					long count = Convert.ToInt64((pos > -1 ? size.Substring(0, pos) : size).Trim(), 16);

					if(count == 0) {
						break;
					}

					this.ReadData(body, count);
					this.ReadLine();
				}

				// The trailer fields end with an empty line.
				while(this.ReadLine().Length > 0) {
				}
			}
			else {
				this.ReadData(body, this.ResponseHeader.ContentLength);
			}
		}

		/// <summary>
		/// The status code of the last response.
		/// </summary>
		[Browsable(false)]
		public int StatusCode {
			get {
				return this.statusCode;
			}
		}

		/// <summary>
		/// The header of the last response.
		/// </summary>
		[Browsable(false)]
		public HttpResponseHeader ResponseHeader {
			get {
				return this.responseHeader;
			}
		}

		[DefaultValue(HttpVersion.Http1_1)]
		public HttpVersion HttpVersion {
			get {
				return this.httpVersion;
			}

			set {
				if(this.httpVersion != value) {
					this.httpVersion = value;
					this.OnChanged(new PropertyChangedEventArgs("HttpVersion"));
				}
			}
		}

		[DefaultValue(HttpUtils.InternetAgent)]
		public string UserAgent {
			get {
				return this.userAgent;
			}

			set {
				if(this.userAgent != value) {
					this.userAgent = value;
					this.OnChanged(new PropertyChangedEventArgs("UserAgent"));
				}
			}
		}

		/// <summary>
		/// With a Server set, requests go through this proxy.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public HttpProxySettings ProxySettings {
			get {
				return this.proxySettings;
			}
		}
	}
}
