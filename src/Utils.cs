namespace Expand.Net
{
	using System.Globalization;

	/// <summary>
	/// General helpers.
	/// </summary>
	public sealed class Utils
	{
		private Utils()
		{
		}

		/// <summary>
		/// Returns the part of a path after its last '\', '/' or ':'. Both separators count on
		/// every platform, so "C:\dir\a.txt" gives "a.txt" everywhere.
		/// </summary>
		public static string ExtractFileName(string path)
		{
			if (StringUtils.IsEmpty(path)) return path;
			return path.Substring(path.LastIndexOfAny(new char[] {'\\', '/', ':'}) + 1);
		}

		/// <summary>
		/// Turns a two-digit year into a four-digit one by the calendar's two-digit year window
		/// (by default 30 gives 1930 and 29 gives 2029); years above 99 are returned unchanged.
		/// </summary>
		public static int GetCorrectY2k(int year)
		{
			if ((year < 0) || (year > 99)) return year;
			return CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(year);
		}
	}
}
