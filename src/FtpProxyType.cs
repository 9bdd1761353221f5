namespace Expand.Net
{
	/// <summary>
	/// Represents the FTP proxy type.
	/// </summary>
	public enum FtpProxyType
	{
		/// <summary>
		/// No proxy server.
		/// </summary>
		None,

		/// <summary>
		/// USER user@site.
		/// </summary>
		UserSite,

		/// <summary>
		/// SITE site.
		/// </summary>
		Site,

		/// <summary>
		/// OPEN site.
		/// </summary>
		Open,

		/// <summary>
		/// USER from firewall, USER/PASS to the target server.
		/// </summary>
		UserPass,

		/// <summary>
		/// Does not require the firewall settings.
		/// </summary>
		Transparent,

		/// <summary>
		/// User defined commands.
		/// </summary>
		CustomProxy,
		
		/// <summary>
		/// USER from firewall, ACCT from firewall, USER to the target server.
		/// </summary>
		Account
	}
}
