using System;

namespace Expand.Net
{
	/// <summary>
	/// Specifies file or directory permissions.
	/// </summary>
	[Flags()]
	public enum FtpFilePermissions
	{
		/// <summary>
		/// No permission.
		/// </summary>
		None = 0x00,

		/// <summary>
		/// Read permission.
		/// </summary>
		Read = 0x01,

		/// <summary>
		/// Write permission.
		/// </summary>
		Write = 0x02,
		
		/// <summary>
		/// Execute permission.
		/// </summary>
		Execute = 0x04
	}
}
