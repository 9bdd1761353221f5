namespace Expand.Net
{
	/// <summary>
	/// The request methods of HTTP and WebDAV, as sent on the request line.
	/// </summary>
	public sealed class Method
	{
		public const string Get       = "GET";
		public const string Put       = "PUT";
		public const string Delete    = "DELETE";
		public const string Options   = "OPTIONS";
		public const string PropFind  = "PROPFIND";
		public const string PropPatch = "PROPPATCH";
		public const string MkCol     = "MKCOL";
		public const string Copy      = "COPY";
		public const string Move      = "MOVE";
		public const string Lock      = "LOCK";
		public const string Unlock    = "UNLOCK";

		private Method()
		{
		}
	}
}
