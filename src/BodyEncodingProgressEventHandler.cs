namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the EncodingProgress event of MailMessage.
	/// </summary>
	public delegate void BodyEncodingProgressEventHandler(object sender, BodyEncodingProgressEventArgs e);
}
