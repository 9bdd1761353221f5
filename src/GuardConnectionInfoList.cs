namespace Expand.Net
{
	using System.Collections;

	/// <summary>
	/// The GuardConnectionInfo records a ServerGuard keeps.
	/// </summary>
	public class GuardConnectionInfoList : CollectionBase
	{
		/// <summary>
		/// Gets the record at index.
		/// </summary>
		public GuardConnectionInfo this[int index]
		{
			get { return (GuardConnectionInfo)InnerList[index]; }
		}

		/// <summary>
		/// Adds a record.
		/// </summary>
		public int Add(GuardConnectionInfo item)
		{
			return InnerList.Add(item);
		}
	}
}
