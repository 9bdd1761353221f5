/*
 * Declares the delegate signature for certificate-verified event handlers.
 */
namespace Expand.Net
{
	public delegate void CertificateVerifiedEventHandler(object sender, CertificateVerifiedEventArgs e);
}
