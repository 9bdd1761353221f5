namespace Expand.Net.CryptApi
{
	/// <summary>
	/// Cryptographic service provider types.
	/// </summary>
	internal sealed class PROV
	{
		private PROV()
		{
		}

		public const int RSA_FULL = 1;
	}
}
