/*
 * Defines the contract for directory-listing line formats and three implementations of it: MS-DOS
 * lines (date, time, size or <DIR>, then name), Unix "ls -l" lines (permission string, size,
 * month, day, time or year, then name) and AS/400 lines (size, date, time, object type, then
 * name). For each format, Check decides whether a line belongs to it, Parse fills an FtpFileInfo,
 * and Build renders an entry back into text. The base class supplies shared date and time helpers
 * that split on whichever non-digit character appears first. FtpFileInfoList is a typed list of
 * parsed entries.
 */
using System;
using System.Globalization;

namespace Expand.Net
{
	/// <include file='Docs/FtpFileInfoParser.xml' path='docs/class[@name="FtpFileInfoList"]/*' />
	public class FtpFileInfoList : System.Collections.CollectionBase
	{
		#region Public methods

		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/method[@name="Add(FtpFileInfo)"]/*' />
		public void Add(FtpFileInfo item)
		{
			List.Add(item);
		}


		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/property[@name="Item"]/*' />
		public FtpFileInfo this[int index]
		{
			get { return (FtpFileInfo)InnerList[index]; }
		}
		#endregion
	}

	/// <include file='Docs/FtpFileInfoParser.xml' path='docs/class[@name="FtpFileInfoParser"]/*' />
	abstract public class FtpFileInfoParser
	{
		#region Protected methods
		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/method[@name="GetDelimiter(String)"]/*' />
		protected static char GetDelimiter(string src)
		{
			// Returns the first character that is not an ASCII digit, so "12:30" yields ':' and
			// "15.03.2005" yields '.'. A string made only of digits yields '\0'.
			for(int i=0;i<src.Length;i++)
				if ( (src[i] < '0') || (src[i] > '9'))
					return src[i];
			return '\0';
		}

		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/method[@name="ParseTime(String, Int32, Int32, Int32)"]/*' />
		protected static void ParseTime(string src, ref int h, ref int m, ref int sec)
		{
			// Upper-casing lets "pm" and "PM" match alike.
			string time = src.ToUpper( CultureInfo.InvariantCulture);
			int pmPos = time.IndexOf("PM");
			int amPos = time.IndexOf("AM");

			// The test is > 0, so a marker at position 0 is not taken as a suffix. The marker and
			// everything after it are cut off before the string is split.
			if (pmPos > 0)
			{
				time = time.Substring(0, pmPos);
			}
			if (amPos > 0)
			{
				time = time.Substring(0, amPos);
			}
			time = time.Trim();

			char delimiter = GetDelimiter( time);
			// Example: "02:15PM" becomes "02:15", splits on ':' into "02" and "15", giving h=2 and
			// m=15; the PM rule below then makes h=14. With fewer than two parts, h and m keep
			// whatever values the caller passed in.
			string[] parts = StringUtils.ExtractWords( time, new char[]{delimiter});

			if (parts.Length > 1)
			{
				h = StringUtils.StrToIntDef( parts[0], 0);
				m = StringUtils.StrToIntDef( parts[1], 0);
			}

			if (parts.Length > 2)
			{
				sec = StringUtils.StrToIntDef( parts[2], 0);
			}

			// These two rules map the 12-hour clock onto 0–23: 12 PM stays 12, and 12 AM becomes
			// 0.
			if ( (pmPos > 0) && (h < 12) )
			{
				h = h + 12;
			}

			if ( (amPos > 0) && (h == 12) )
			{
				h = 0;
			}
		}
		#endregion

		#region Protected constructor
		protected FtpFileInfoParser()
		{
		}
		#endregion

		#region Abstract declarations
		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/method[@name="Parse(FtpFileInfo, String)"]/*' />
		abstract public void Parse(FtpFileInfo fileInfo, string source);

		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/method[@name="Build(FtpFileInfo)"]/*' />
		abstract public string Build(FtpFileInfo fileInfo);

		/// <include file='Docs/FtpFileInfoParser.xml' path='docs/method[@name="Check(String)"]/*' />
		abstract public bool Check(string source);
		#endregion
	}

	/// <include file='Docs/MsDosFileInfoParser.xml' path='docs/class[@name="MsDosFileInfoParser"]/*' />
	public class MsDosFileInfoParser: FtpFileInfoParser
	{
		#region Private methods
		/// <include file='Docs/MsDosFileInfoParser.xml' path='docs/method[@name="ParseDateTime(String, String)"]/*' />
		private static DateTime ParseDateTime(string date, string time)
		{
			// The date is read in month, day, year order: "03-15-05" gives month 3, day 15 and
			// year 5, and the year is then passed through Utils.GetCorrectY2k. With fewer than
			// three parts the result is MinValue.
			char delimiter = GetDelimiter( date);
			string[] parts = StringUtils.ExtractWords( date, new char[]{delimiter});

			if (parts.Length < 3)
				return DateTime.MinValue;

			int month = StringUtils.StrToIntDef( parts[0].Trim(), 0);
			int day   = StringUtils.StrToIntDef( parts[1].Trim(), 0);
			int year  = StringUtils.StrToIntDef( parts[2].Trim(), 0);

			year = Utils.GetCorrectY2k( year);

			int h = 0;
			int m = 0;
			int sec = 0;
			ParseTime(time, ref h, ref m, ref sec);
			// An impossible value, such as month 13 or hour 25, makes the DateTime constructor
			// throw. That case becomes MinValue, which Check reads as "not this format".
			try
			{
				return new DateTime(year, month, day, h, m, sec);
			}
			catch (Exception)
			{
				return DateTime.MinValue;
			}
		}
		#endregion


		#region Public methods
		/// <include file='Docs/MsDosFileInfoParser.xml' path='docs/method[@name="Parse(FtpFileInfo, String)"]/*' />
		override public void Parse(FtpFileInfo fileInfo, string source)
		{
			// Expected words: [0] date, [1] time, [2] either <DIR> or the size, and from [3] on
			// the name.
			string[] parts = StringUtils.ExtractWords( source, new char[]{' '});

			if (parts.Length < 4)
				return;

			fileInfo.ModifiedDate = ParseDateTime( parts[0].Trim(), parts[1].Trim());

			// The <DIR> test ignores case and uses the invariant culture. For files, a size that
			// fails to parse becomes 0.
			fileInfo.IsDirectory = String.Compare("<DIR>", parts[2].Trim(), true, CultureInfo.InvariantCulture) == 0;

			if (! fileInfo.IsDirectory )
			{
				fileInfo.Size = StringUtils.StrToInt64Def( parts[2].Trim(), 0L);
			}

			// Everything from the fourth word on is rejoined with single spaces, so names that
			// contain spaces survive.
			fileInfo.FileName = String.Join( " ", parts, 3, parts.Length - 3);
		}


		/// <include file='Docs/MsDosFileInfoParser.xml' path='docs/method[@name="Build(FtpFileInfo)"]/*' />
		override public string Build(FtpFileInfo fileInfo)
		{
			// Produces text such as "03-15-05  02:15PM", which is the same shape ParseDateTime and
			// ParseTime read back.
			string result = fileInfo.ModifiedDate.ToString("MM-dd-yy  hh:mmtt", CultureInfo.InvariantCulture);

			if (fileInfo.IsDirectory)
			{
				// This marker is 21 characters long, the same width as the padded size column in
				// the other branch.
				result += "       <DIR>         ";
			}
			else
			{
				string s = fileInfo.Size.ToString();
				// Right-aligns the size in 21 characters; "1234" gets 17 leading spaces. A long
				// prints as at most 20 characters, so the padding count never goes below 1.
				result += (new string(' ', 21 - s.Length) + s);
			}

			result = result + " " + fileInfo.FileName;

			return result;
		}


		/// <include file='Docs/MsDosFileInfoParser.xml' path='docs/method[@name="Check(String)"]/*' />
		override public bool Check(string source)
		{
			string[] parts = StringUtils.ExtractWords( source, new char[]{' '});

			// A line is accepted only when it has at least four words and its first two form a
			// valid date and time.
			return (parts.Length > 3) && (ParseDateTime( parts[0].Trim(), parts[1].Trim()) > DateTime.MinValue);
		}
		#endregion
	}


	/// <include file='Docs/UnixFileInfoParser.xml' path='docs/class[@name="UnixFileInfoParser"]/*' />
	public class UnixFileInfoParser : FtpFileInfoParser
	{
		#region Private methods
		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="GetMonth(String)"]/*' />
		static private int GetMonth(string name)
		{
			// Month names are matched against the invariant abbreviations, ignoring case, so "mar"
			// gives 3. A word that matches none is read as a number instead, or as 0 if it is not
			// numeric.
			for (int i = 0; i < DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames.Length; i=i+1)
			{
				if ( String.Compare(
					name, 
					DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames[i], 
					true, CultureInfo.InvariantCulture) == 0)
					return (i + 1);
			}
			return StringUtils.StrToIntDef(name, 0);
		}

		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="IsSixMonth(DateTime)"]/*' />
		static private bool IsSixMonth(DateTime date)
		{
			// Finds the month six months back. For example, in March 2005, 3-6 is below 1, so the
			// start is month 9 of 2004. Dates on or after that start count as recent, and so do
			// dates after today. In the start month, only days from today's day number on qualify.
			int startMonth;
			int startYear;
			if (DateTime.Now.Month - 6 < 1)
			{
				startMonth = 12 + (DateTime.Now.Month - 6);
				startYear  = DateTime.Now.Year -1;
			}
			else
			{
				startMonth = DateTime.Now.Month - 6;
				startYear  = DateTime.Now.Year;
			}

			bool result = true;

			if (date.Year < startYear)
			{
				result = false;
			}
			else if (date.Year == startYear)
			{
				result = date.Month >= startMonth;

				if ( result && (date.Month == startMonth) )
				{
					result = date.Day >= DateTime.Now.Day;
				}
			}
			return result;
		}

		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="GetMissingYear(Int32, Int32)"]/*' />
		private int GetMissingYear(int day, int month)
		{
			// A listing that shows a time instead of a year points to a recent date. If that month
			// and day are still ahead of today, they must belong to last year. Example: on 10 Feb
			// 2005, "Dec 20" gives 2004, while "Jan 5" gives 2005.
			int result = DateTime.Now.Year;

			if ( (DateTime.Now.Month < month) || 
				((DateTime.Now.Month == month) && (DateTime.Now.Day < day))
				)
				result--;

			return result;
		}

		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="CurrentYear()"]/*' />
		private int CurrentYear()
		{
			return DateTime.Now.Year;
		}

		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="GetPermissionsStr(FtpFilePermissions)"]/*' />
		private string GetPermissionsStr(FtpFilePermissions permissions)
		{
			string result = String.Empty;

			// Each flag fills one of three fixed positions, with '-' where it is unset. For
			// example, Read plus Execute gives "r-x".
			result += (((permissions & FtpFilePermissions.Read) != 0) ? 'r':'-');
			result += (((permissions & FtpFilePermissions.Write) != 0) ? 'w':'-');
			result += (((permissions & FtpFilePermissions.Execute) != 0) ? 'x':'-');

			return result;
		}

		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="ParsePermissionsStr(String)"]/*' />
		private FtpFilePermissions ParsePermissionsStr(string permissions)
		{
			FtpFilePermissions result = FtpFilePermissions.None;
			// Fewer than three characters yields None. Lowering the case lets the upper-cased
			// triplets from Parse still match 'r', 'w' and 'x'.
			if ( permissions.Length < 3)
				return result;

			string lowered = permissions.ToLower(CultureInfo.InvariantCulture);
			if ( lowered[0] == 'r')
				result = result | FtpFilePermissions.Read;

			if ( lowered[1] == 'w')
				result = result | FtpFilePermissions.Write;

			if ( lowered[2] == 'x')
				result = result | FtpFilePermissions.Execute;

			return result;
		}
		#endregion

		#region Public methods
		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="Parse(FtpFileInfo, String)"]/*' />
		override public void Parse(FtpFileInfo fileInfo, string source)
		{
			string[] parts = StringUtils.ExtractWords( source, new char[]{' '});

			if (parts.Length < 6)
				return;

			// After upper-casing, a first character of 'D' marks a directory and 'L' a link. The
			// entry counts as read-only when no 'W' appears anywhere in the attribute word.
			string attributes = parts[0].Trim().ToUpper( CultureInfo.InvariantCulture);
			fileInfo.IsDirectory = (attributes[0] == 'D');
			fileInfo.IsLink      = (attributes[0] == 'L');
			fileInfo.IsReadOnly  = (attributes.IndexOf('W') < 0) ;
			// Ten characters means a type character plus three triplets. For example, "-rwxr-xr--"
			// gives owner rwx, group r-x and other r--.
			if (attributes.Length >= 10)
			{
				fileInfo.Owner = ParsePermissionsStr( attributes.Substring(1, 3));
				fileInfo.Group = ParsePermissionsStr( attributes.Substring(4, 3));
				fileInfo.Other = ParsePermissionsStr( attributes.Substring(7, 3));
			}

			// The size is tried at word 4, then 3, then 2. Any exception, such as a non-numeric
			// size, a bad date or an index out of range, moves the attempt one word left. Example:
			// "-rw-r--r-- 1 user group 1024 Mar 15 12:30 a.txt" succeeds at i=4. Without the group
			// column, parts[4] is "Mar", the conversion throws, and i=3 succeeds.
			int i = 4;
			while ( i > 1 )
			{
				try
				{
					fileInfo.Size = Convert.ToInt64(parts[i].Trim());

					int mon   = GetMonth(parts[i+1].Trim());
					int day   = StringUtils.StrToIntDef(parts[i+2].Trim(), 1);
					int year;
					string time = parts[i+3].Trim();

					int hh;
					int mm;
					// A colon means the word is "HH:mm" and no year is given. Otherwise the word
					// is the year, and the current year is used when it is not numeric.
					if (time.IndexOf(':') >= 0)
					{
						year = GetMissingYear( day, mon);
						string[] timeParts = StringUtils.ExtractWords( time, new char[]{':'});

						hh = StringUtils.StrToIntDef(timeParts[0], 0);
						mm = StringUtils.StrToIntDef(timeParts[1], 0);
					}
					else
					{
						year = StringUtils.StrToIntDef( time, CurrentYear());

						hh = 0;
						mm = 0;
					}
					fileInfo.ModifiedDate = new DateTime(year, mon, day, hh, mm, 0);

					// The name is every word after the date and time, rejoined with single spaces.
					fileInfo.FileName = String.Join(" ", parts, i + 4, parts.Length - i - 4).Trim();

					// For links, the " -> target" part is dropped, leaving only the link's own
					// name.
					if (fileInfo.IsLink)
					{
						int linkPos = fileInfo.FileName.IndexOf("->");
						if (linkPos >= 0)
							fileInfo.FileName = fileInfo.FileName.Substring(0, linkPos).Trim();
					}

					break;
				}
				catch
				{
					i = i - 1;
				}
			}
		}


		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="Build(FtpFileInfo)"]/*' />
		override public string Build(FtpFileInfo fileInfo)
		{
			long size;
			string result;
			string owner;
			string group;
			string other;
			// Directories always show 512 in the size column, whatever Size holds.
			if (fileInfo.IsDirectory)
			{
				size = 512;
				result = "d";
			}
			else
			{
				size = fileInfo.Size;
				result = "-";
			}
			
			// When no permissions were recorded, as with an entry parsed from an MS-DOS line, all
			// three triplets come from IsReadOnly: "r-x" or "rwx".
			if ((fileInfo.Owner == FtpFilePermissions.None) && 
				(fileInfo.Group == FtpFilePermissions.None) && 
				(fileInfo.Other == FtpFilePermissions.None))
			{
				owner = fileInfo.IsReadOnly ? "r-x" : "rwx";
				group = owner;
				other = owner;
			}
			else
			{
				owner = GetPermissionsStr(fileInfo.Owner);
				group = GetPermissionsStr(fileInfo.Group);
				other = GetPermissionsStr(fileInfo.Other);
			}
			// Writes a fixed link count of 1 and fixed owner and group words, then the size
			// right-aligned in 8 characters.
			result += string.Format( "{0,3}{1,3}{2,3}   1 {3,8} {4,8}     {5,8}",
				owner, group, other, 
				"owner   ", "group   ",
				size);

			// The month comes from the invariant abbreviations, but the day uses the current
			// culture. Recent dates show a time and older ones a year, mirroring how Parse tells
			// the two apart.
			string modified = DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames[ fileInfo.ModifiedDate.Month - 1] + 
				fileInfo.ModifiedDate.ToString(" dd");
			if ( IsSixMonth( fileInfo.ModifiedDate) )
			{
				modified += fileInfo.ModifiedDate.ToString(" HH:mm", CultureInfo.InvariantCulture);
			}
			else
			{
				modified += fileInfo.ModifiedDate.ToString(" yyyy", CultureInfo.InvariantCulture);
			}
			result = result + " " + modified + " " + fileInfo.FileName;

			return result;
		}


		/// <include file='Docs/UnixFileInfoParser.xml' path='docs/method[@name="Check(String)"]/*' />
		override public bool Check(string source)
		{
			// Only lines starting with d, -, c or l (in either case) go on to a full trial Parse
			// into a throwaway entry. The line is accepted only if that parse produced both a name
			// and a date.
			char flag = source.ToUpper(CultureInfo.InvariantCulture)[0];
			if ( (flag == 'D') || (flag == '-') || (flag == 'C') || (flag == 'L') )
			{
				FtpFileInfo info = new FtpFileInfo();
				Parse(info, source);
				return ! StringUtils.IsEmpty( info.FileName) && ( info.ModifiedDate > DateTime.MinValue);
			}
			return false;
		}
		#endregion
	}


	/// <include file='Docs/As400FileInfoParser.xml' path='docs/class[@name="As400FileInfoParser"]/*' />
	public class As400FileInfoParser : FtpFileInfoParser
	{
		#region Private methods
		/// <include file='Docs/As400FileInfoParser.xml' path='docs/method[@name="Exchange(Int32, Int32)"]/*' />
		static private void Exchange(ref int arg1, ref int arg2)
		{
			int tmp = arg2;
			arg2 = arg1;
			arg1 = tmp;
		}

		/// <include file='Docs/As400FileInfoParser.xml' path='docs/method[@name="ParseDate(String)"]/*' />
		static private void ParseDate(string src, ref int year, ref int month, ref int day)
		{
			// Reads the parts as day, month, year, then reorders them. Example: "12/25/05" first
			// gives day 12 and month 25, and since month is over 12 the two are swapped. Example:
			// "2005/12/25" gives day 2005, so day and year are swapped.
			char delimiter = GetDelimiter(src);
			string[] parts = StringUtils.ExtractWords( src, new char[]{delimiter});

			// With fewer than three parts, the ref arguments keep the caller's values; Parse
			// passes zeros.
			if (parts.Length < 3)
				return;

			day   = StringUtils.StrToIntDef( parts[0].Trim(), 0);
			month = StringUtils.StrToIntDef( parts[1].Trim(), 0);
			year  = StringUtils.StrToIntDef( parts[2].Trim(), 0);

			if (month > 12)
				Exchange( ref day, ref month);

			if (day > 31)
				Exchange( ref year, ref day);

			year = Utils.GetCorrectY2k( year);
		}
		#endregion

		#region Public methods
		/// <include file='Docs/As400FileInfoParser.xml' path='docs/method[@name="Parse(FtpFileInfo, String)"]/*' />
		override public void Parse(FtpFileInfo fileInfo, string source)
		{
			string[] parts = StringUtils.ExtractWords( source, new char[]{' '});

			// Long layout: name, size, date, time, object type, then the file name. The name in
			// word 0 is not stored.
			if (parts.Length > 5)
			{
				// name objectSize modifiedDate objectTime description fileName

				// name part is unused
				fileInfo.Size = StringUtils.StrToInt64Def( parts[1].Trim(), 0L);

				int year = 0;
				int month = 0;
				int day = 0;
				int hour = 0;
				int minute = 0;
				int second = 0;
				ParseDate(parts[2].Trim(), ref year, ref month, ref day);

				FtpFileInfoParser.ParseTime( parts[3].Trim(), ref hour, ref minute, ref second);

				// A date or time that does not form a valid DateTime leaves ModifiedDate as it
				// was.
				try
				{
					fileInfo.ModifiedDate = new DateTime(year, month, day, hour, minute, second, 0);
				}
				catch (Exception)
				{
					/*skip*/
				}

				string description = parts[4].Trim();
				// Only the exact words "*FILE" and "DIR" mark a directory, even though Check
				// accepts any type beginning with '*'.
				fileInfo.IsDirectory =  (description == "*FILE") || (description == "DIR");

				fileInfo.FileName = String.Join(" ", parts, 5, parts.Length - 5).Trim();
				return;
			}

			// name description fileName
			if (parts.Length > 2)
			{
				// Short layout: name, object type, then the file name. No size or date is set.
				string description = parts[1].Trim();
				fileInfo.IsDirectory =  (description == "*FILE") || (description == "DIR");

				fileInfo.FileName = String.Join(" ", parts, 2, parts.Length - 2).Trim();
				return;
			}
		}

		/// <include file='Docs/As400FileInfoParser.xml' path='docs/method[@name="Build(FtpFileInfo)"]/*' />
		override public string Build(FtpFileInfo fileInfo)
		{
			// Always throws. FtpFileInfo.Build has no style that routes here.
			throw new NotSupportedException();
		}


		/// <include file='Docs/As400FileInfoParser.xml' path='docs/method[@name="Check(String)"]/*' />
		override public bool Check(string source)
		{
			string[] parts = StringUtils.ExtractWords( source, new char[]{' '});

			// Check uses the same two layouts as Parse, accepting a type word that starts with '*'
			// or equals "DIR".
			if (parts.Length > 5)
			{
				string description = parts[4].Trim();
				return (description[0] == '*') || (description == "DIR");
			}

			if (parts.Length > 2)
			{
				string description = parts[1].Trim();
				return (description[0] == '*') || (description == "DIR");
			}
			return false;
		}
		#endregion
	}
}
