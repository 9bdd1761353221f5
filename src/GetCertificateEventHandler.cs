namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the GetCertificate event.
	/// </summary>
	public delegate void GetCertificateEventHandler(object sender, GetCertificateEventArgs e);
}
