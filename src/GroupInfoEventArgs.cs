using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides information about new group
	/// </summary>
	public class GroupInfoEventArgs: EventArgs
	{
		// New group info
		private NewsGroupInfo groupInfo;
		
		/// <summary>
		/// Constructs a new object instance of the class.
		/// </summary>
		public GroupInfoEventArgs(NewsGroupInfo groupInfo)
		{
			// The same instance may be reused for every group in one listing, so handlers should
			// copy values they keep.
			this.groupInfo = groupInfo;
		}

		/// <summary>
		/// Gets info about new group
		/// </summary>
		public NewsGroupInfo GroupInfo
		{
			get { return groupInfo; }
		}
	}
}
