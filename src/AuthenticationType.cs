namespace Expand.Net
{
	/// <summary>
	/// Specifies which authentication type the member variable
	/// UserPass holds.
	/// </summary>
	public enum AuthenticationType
	{
		/// <summary>
		/// UserPass holds a user name and a password.
		/// </summary>
		Basic,

		/// <summary>
		/// UserPass holds a user name and a password of any authentication type.
		/// </summary>
		AutoDetect,
	}
}
