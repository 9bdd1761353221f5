namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the MxResolved event of the SmtpRelay class.
	/// </summary>
	public delegate void ResolveMxEventHandler(object sender, ResolveMxEventArgs e);
}
