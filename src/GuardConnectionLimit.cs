namespace Expand.Net
{
	using System.ComponentModel;

	/// <summary>
	/// Settings of the ServerGuard connection limit: at most Max connections from one address
	/// within Period milliseconds.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class GuardConnectionLimit
	{
		private int period = 1000;
		private int max = 5;

		/// <summary>
		/// Gets or sets the period in milliseconds.
		/// </summary>
		[DefaultValue(1000)]
		public int Period
		{
			get { return period; }
			set { period = value; }
		}

		/// <summary>
		/// Gets or sets the number of connections allowed within the period.
		/// </summary>
		[DefaultValue(5)]
		public int Max
		{
			get { return max; }
			set { max = value; }
		}
	}
}
