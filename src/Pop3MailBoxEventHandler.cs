namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GetMailBoxInfo event.
	/// </summary>
	public delegate void Pop3MailBoxEventHandler(object sender, Pop3MailBoxEventArgs e);
}
