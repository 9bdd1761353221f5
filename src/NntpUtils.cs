/*
 * Static helpers for NNTP command arguments: GetNormMessageID wraps a message ID in angle
 * brackets, and BuildNntpQuery formats the "date time [GMT] [<distributions>]" argument that Nntp
 * sends with NEWGROUPS and NEWNEWS. ParseNntpQuery reads that same layout back.
 */
using System;

namespace Expand.Net
{
	/// <summary>
	/// Provides some support methods
	/// </summary>
	public class NntpUtils
	{
		/// <summary>
		/// Convert to normal form
		/// </summary>
		/// <param name="messageID">Message ID</param>
		/// <returns>Normal message id</returns>
		public static string GetNormMessageID(string messageID)
		{
			// Only an ID whose first character is not '<' gets wrapped, so "id@host" becomes
			// "<id@host>" and an already bracketed ID passes through unchanged.
			if ((!StringUtils.IsEmpty(messageID)) && (messageID.IndexOf('<') != 0))
				return string.Format(@"<{0}>", messageID);
			
			return messageID;
		}

		// default nttp port number
		public static int DefaultNntpPort = 119;

		/// <summary>
		/// Build news standart query
		/// </summary>
		public static string BuildNntpQuery(DateTime date, bool GMT, string distributions)
		{
			// The date is written as given; GMT only appends the suffix and does not convert the
			// time.
			string query = date.ToString(@"yyMMdd HHmmss");
			if (GMT)
				query += @" GMT";
				
			if (!StringUtils.IsEmpty(distributions))
				query += @" <" + distributions + @">";
			
			return query;
		}

		/// <summary>
		/// Parse news standart query
		/// </summary>
		public static void ParseNntpQuery(string query, ref DateTime date, ref bool GMT, ref string distributions)
		{
			// Defaults are set first, so they remain for any part not reached when parsing throws.
			date = DateTime.Now;
			GMT = false;
			distributions = string.Empty;
			
			try
			{
				if (query.Length >= ("yyMMdd HHmmss").Length)
				{
					int year = Convert.ToInt32(query.Substring(0, 2));
					int month = Convert.ToInt32(query.Substring(2, 2));
					int day = Convert.ToInt32(query.Substring(4, 2));
					// Fixed positions: characters 0-5 hold yyMMdd, 6 is the separator, 7-12 hold
					// HHmmss.
					int hour = Convert.ToInt32(query.Substring(7, 2));
					int min = Convert.ToInt32(query.Substring(9, 2));
					int sec = Convert.ToInt32(query.Substring(11, 2));
					year = Utils.GetCorrectY2k(year);
					
					date = new DateTime(year, month, day, hour, min, sec);
				}
				
				GMT = (query.ToUpper(System.Globalization.CultureInfo.InvariantCulture).IndexOf(@"GMT") >= 0);

				int start = query.IndexOf('<');
				if (start >= 0)
				{
					int finish = query.IndexOf('>', start + 1);
					// Without a closing '>', the rest of the string after '<' is taken.
					if (finish > start)
						distributions = query.Substring(start + 1, finish - start - 1);
					else
						distributions = query.Substring(start + 1);
				}
			}
			catch (FormatException)
			{
				//do nothing
			}
			catch (ArgumentOutOfRangeException)
			{
				//do nothing
			}
		}

	}
}
