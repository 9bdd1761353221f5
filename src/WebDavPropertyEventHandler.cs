namespace Expand.Net
{
	public delegate void WebDavPropertyEventHandler(object sender, WebDavPropertyEventArgs e);
}
