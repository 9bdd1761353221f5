namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the HttpResponse event.
	/// </summary>
	public delegate void HttpResponseEventHandler(object sender, HttpResponseEventArgs e);
}
