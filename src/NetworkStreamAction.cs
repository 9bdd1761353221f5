namespace Expand.Net
{
	/// <summary>
	/// Specifies last IO operation in an SSL/TLS connection.
	/// </summary>
	public enum NetworkStreamAction
    {
        /// <summary>
        /// No IO operation.
        /// </summary>
        None,

        /// <summary>
        /// Read operation.
        /// </summary>
        Read,

        /// <summary>
        /// Write operation.
        /// </summary>
        Write
    }
}
