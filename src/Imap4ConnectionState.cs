namespace Expand.Net
{
	/// <summary>
	/// The connection status of the Imap4 client.
	/// </summary>
	public enum Imap4ConnectionState
	{
		/// <summary>
		/// No connection to the IMAP4 server.
		/// </summary>
		NonAuthenticated,

		/// <summary>
		/// User authenticated.
		/// </summary>
		Authenticated,

		/// <summary>
		/// User authenticated and a specific mail box is selected.
		/// </summary>
		Selected
	}
}
