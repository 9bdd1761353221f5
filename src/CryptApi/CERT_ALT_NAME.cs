namespace Expand.Net.CryptApi
{
	/// <summary>
	/// The dwAltNameChoice values of CERT_ALT_NAME_ENTRY.
	/// </summary>
	internal enum CERT_ALT_NAME
	{
		RFC822_NAME = 2
	}
}
