/*
 * Seven results for a recipient, from accepted through forwarding to refusals.
 */
namespace Expand.Net
{
	public enum SmtpRcptToAction
	{
		AddressOk,
		RelayDenied,
		BadAddress,
		Forward,
		NotForward,
		TooManyAddresses,
		Disabled
	}
}
