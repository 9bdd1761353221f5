namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the SaveAttachment and LoadAttachment events of MailMessage.
	/// </summary>
	public delegate void GetBodyStreamEventHandler(object sender, GetBodyStreamEventArgs e);
}
