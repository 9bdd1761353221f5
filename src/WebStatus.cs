namespace Expand.Net
{
	/// <summary>
	/// HTTP status codes the client acts on: the redirects it follows, and BadRequest, from which
	/// on a status is an error.
	/// </summary>
	public enum WebStatus
	{
		MovedPermanently  = 301,
		MovedTemporarily  = 302,
		SeeOthers         = 303,
		TemporaryRedirect = 307,
		BadRequest        = 400
	}
}
