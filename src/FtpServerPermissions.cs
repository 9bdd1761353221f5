using System;

namespace Expand.Net
{
	/// <summary>
	/// Specifies server access permissions.
	/// </summary>
	[Flags()]
	public enum FtpServerPermissions
	{
		/// <summary>
        /// No permission.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// Allow make directory.
		/// </summary>
		MakeDir = 0x1,

		/// <summary>
		/// Allow remove directory.
		/// </summary>
		RemoveDir = 0x2,

		/// <summary>
		/// Allow change directory.
		/// </summary>
		ChangeDir = 0x4,

		/// <summary>
		/// Allow download files.
		/// </summary>
		Download = 0x8,

		/// <summary>
		/// Allow upload files.
		/// </summary>
		Upload = 0x10,

		/// <summary>
		/// Allow rename files or directories.
		/// </summary>
		Rename = 0x20,

		/// <summary>
		/// Allow delete files.
		/// </summary>
		Delete = 0x40,

		/// <summary>
		/// Allow all.
		/// </summary>
		All = 0x7F
	}
}
