namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the verification of a peer certificate.
	/// </summary>
	public delegate void VerifyPeerEventHandler(object sender, VerifyPeerEventArgs e);
}
