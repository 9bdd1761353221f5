namespace Expand.Net
{
	/// <summary>
	/// Status codes of WebDAV responses and of the entries of a multistatus response.
	/// </summary>
	public enum WebDavStatus
	{
		OK          = 200,
		MultiStatus = 207,
		BadRequest  = 400
	}
}
