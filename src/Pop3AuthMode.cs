namespace Expand.Net
{
	/// <summary>
	/// UseBoth tries SASL first and falls back to POP3 authentication.
	/// </summary>
	public enum Pop3AuthMode
	{
		/// <summary>
		/// use POP3 authentication.
		/// </summary>
		UsePOPAuth,
		/// <summary>
		/// use SASL authentication.
		/// </summary>
		UseSASL,
		/// <summary>
		/// use SASL then fallback to POP3 authentication if it is not supported by neither server or client.
		/// </summary>
		UseBoth
	}
}
