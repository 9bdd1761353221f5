namespace Expand.Net.CryptApi
{
	/// <summary>
	/// Structure types of CryptDecodeObject given by number, and the object identifiers of name
	/// attributes.
	/// </summary>
	internal sealed class PKIOID
	{
		private PKIOID()
		{
		}

		public const int X509_NAME = 7;
		public const string RSA_emailAddr = "1.2.840.113549.1.9.1";
	}
}
