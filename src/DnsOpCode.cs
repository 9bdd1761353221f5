namespace Expand.Net
{
	/// <summary>
	/// Specifies the DNS operation code.
	/// </summary>
	public enum DnsOpCode
	{
		/// <summary>
		/// A standard query.
		/// </summary>
		Query = 0,

		/// <summary>
		/// A inverse query.
		/// </summary>
		IQuery = 1,

		/// <summary>
		/// A status query.
		/// </summary>
		Status = 2
	}
}
