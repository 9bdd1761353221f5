namespace Expand.Net
{
	/// <summary>
	/// Specifies the X.509 certificate version.
	/// </summary>
	public enum CertificateVersion
	{
		/// <summary>
		/// X.509 certificate version 1.
		/// </summary>
		V1,
		/// <summary>
		/// X.509 certificate version 2.
		/// </summary>
		V2,

		/// <summary>
		/// X.509 certificate version 3.
		/// </summary>
		V3
	}
}
