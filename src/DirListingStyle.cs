namespace Expand.Net
{
	/// <summary>
	/// Determines the format of a directory listing string
	/// </summary>
	public enum DirListingStyle
    {
		/// <summary>
		/// The MS-DOS format.
		/// </summary>
		MsDos,

		/// <summary>
		/// The Unix format.
		/// </summary>
		Unix
	}
}
