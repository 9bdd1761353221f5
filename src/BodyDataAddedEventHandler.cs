namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the DataAdded event of MailMessage.
	/// </summary>
	public delegate void BodyDataAddedEventHandler(object sender, BodyDataAddedEventArgs e);
}
