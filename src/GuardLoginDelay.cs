namespace Expand.Net
{
	using System.ComponentModel;

	/// <summary>
	/// Settings of the delay ServerGuard puts on a failed login: a random part between Min and
	/// Max milliseconds when IsRandom, plus Increment more for each failure when IsIncremental.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class GuardLoginDelay
	{
		private bool isRandom;
		private int min;
		private int max;
		private bool isIncremental = true;
		private int increment = 500;

		/// <summary>
		/// Gets or sets whether a random delay between Min and Max is used.
		/// </summary>
		[DefaultValue(false)]
		public bool IsRandom
		{
			get { return isRandom; }
			set { isRandom = value; }
		}

		/// <summary>
		/// Gets or sets the smallest random delay in milliseconds.
		/// </summary>
		[DefaultValue(0)]
		public int Min
		{
			get { return min; }
			set { min = value; }
		}

		/// <summary>
		/// Gets or sets the bound of the random delay in milliseconds.
		/// </summary>
		[DefaultValue(0)]
		public int Max
		{
			get { return max; }
			set { max = value; }
		}

		/// <summary>
		/// Gets or sets whether each failure adds Increment to the previous delay.
		/// </summary>
		[DefaultValue(true)]
		public bool IsIncremental
		{
			get { return isIncremental; }
			set { isIncremental = value; }
		}

		/// <summary>
		/// Gets or sets the step in milliseconds.
		/// </summary>
		[DefaultValue(500)]
		public int Increment
		{
			get { return increment; }
			set { increment = value; }
		}
	}
}
