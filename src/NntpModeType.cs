namespace Expand.Net
{
	/// <summary>
	/// Represents the NNTP protocol mode type.
	/// </summary>
	public enum NntpModeType
    {
        /// <summary>
        /// The default mode.
        /// </summary>
        Default,

		/// <summary>
		/// RFC 977 compliant mode.
		/// </summary>
		Reader,

		/// <summary>
		/// Streaming mode.
		/// </summary>
		Stream
	}
}
