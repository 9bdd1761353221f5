namespace Expand.Net
{
	using System.Collections;

	/// <summary>
	/// The GuardUserInfo records a ServerGuard keeps.
	/// </summary>
	public class GuardUserInfoList : CollectionBase
	{
		/// <summary>
		/// Gets the record at index.
		/// </summary>
		public GuardUserInfo this[int index]
		{
			get { return (GuardUserInfo)InnerList[index]; }
		}

		/// <summary>
		/// Adds a record.
		/// </summary>
		public int Add(GuardUserInfo item)
		{
			return InnerList.Add(item);
		}
	}
}
