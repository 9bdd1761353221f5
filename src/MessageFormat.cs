namespace Expand.Net
{
	/// <summary>
	/// Specifies multipurpose internet mail extensions (MIME) protocol version.
	/// </summary>
	public enum MessageFormat
	{
		/// <summary>
		/// No special or predefined MIME version.
		/// </summary>
		None = 0,

		/// <summary>
		/// MIME version 1.0.
		/// </summary>
		Mime = 1,

		/// <summary>
		/// Specifies unix to unix encoding (uuencode). Do not use this. Later versions will remove this format. 
		/// </summary>
		UUEncode = 2
	}
}
