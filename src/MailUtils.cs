using System;
using System.Threading;

namespace Expand.Net
{
	///<summary>Providers tools for working with mail messages</summary>
	public class MailUtils
	{
		///<summary>The default TCP-port of POP3 servers</summary>
		public const int DefaultPop3Port = 110;
		///<summary>The default TCP-port of SMTP servers</summary>
		public const int DefaultSmtpPort = 25;
		///<summary>The default TCP-port of IMAP servers</summary>
		public const int DefaultImapPort = 143;
		///<summary>Default name of X-mailer header</summary>
		public const string DefaultMailAgent = "Clever Internet Suite v 7.0";

		/// <summary>
		/// Shared by every caller; incremented with Interlocked so concurrent calls each see their
		/// own count.
		/// </summary>
		private static int MessageCounter = 0;
		
		///<summary>Generates a unique message ID string using server host name and some time parameters</summary>
		///<param name="hostName">A string that contains server host name</param>
		public static string GenerateMessageID(string hostName)
		{
			int counter = Interlocked.Increment(ref MessageCounter);
			DateTime date = DateTime.Now;
			// Each field is padded to width 2 before spaces are replaced, so six fields give at
			// least 12 characters; Substring(0,12) keeps that fixed length.
			string s = String.Format("{0,2:x}{1,2:x}{2,2:x}{3,2:x}{4,2:x}{5,2:x}", date.Month, date.Day, date.Hour, date.Minute, 
				date.Second, date.Millisecond);
			// Padding spaces become '0', so month 3 formats as "03" rather than " 3".
			return String.Format("<{0,8:x}{1}{2,3:x}{3,3:x}@{4}>", Environment.TickCount, s.Substring(0,12), counter, 
				counter * 2, hostName).Replace(' ', '0');
		}
		
		///<summary>Generates a Cram MD5 key string using server host name and current system time</summary>
		///<param name="hostName">A string that contains server host name</param>
		public static string GenerateCramMD5Key(string hostName)
		{
			DateTime date = DateTime.Now;
			// Ticks is far wider than 3 hex digits and is written out in full; only the shorter
			// fields are padded.
			string s = String.Format("{0,3:x}{1,3:x}{2,3:x}{3,3:x}", date.Minute, date.Second, date.Millisecond, date.Ticks);
			return String.Format("<INETSUITE-F{0}{1}{2}{3}{4}.{5}@{6}>", date.Year, date.Month, date.Day, date.Hour, date.Minute, s, hostName);
		}
	}
}
