namespace Expand.Net.CryptApi
{
	/// <summary>
	/// Object identifiers of certificate extensions and algorithms. The extended key usages are in
	/// CertificateEnhancedUsage.
	/// </summary>
	internal sealed class OID
	{
		private OID()
		{
		}

		public const string SUBJECT_ALT_NAME2 = "2.5.29.17";
		public const string RSA_RC2CBC = "1.2.840.113549.3.2";
	}
}
