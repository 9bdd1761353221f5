using System;

namespace Expand.Net
{

	/// <summary>
	/// Provides group overview event info
	/// </summary>
	public class GroupOverviewEventArgs: EventArgs
	{
		// article number
		private int articleNo;

		// article subject
		private string subject;

		// article sender
		private string from;

		// article date
		private string date;

		// message id
		private string messageID;

		// article size in bytes
		private long size;

		// article lines
		private int lines;

		// unparsed header
		private string allHeaders;

		// article refrences
		private string[] references;

		/// <summary>
		/// Constructs the new instance of GroupOverviewEventArgs class
		/// </summary>
		public GroupOverviewEventArgs(int articleNo, string subject, string from, string date, string messageID, string[] references, long size, int lines, string allHeaders)
		{
			// All fields are empty or zero when the overview line had fewer than eight
			// tab-separated fields.
			this.articleNo = articleNo;
			this.subject = subject;
			this.from = from;
			this.date = date;
			this.messageID = messageID;
			this.references = references;
			this.size = size;
			this.lines = lines;
			// The raw overview line is kept so callers can read fields beyond the first eight.
			this.allHeaders = allHeaders;
		}

		/// <summary>
		/// Gets article number
		/// </summary>
		public int ArticleNo
		{
			get { return articleNo; }
		}

		/// <summary>
		/// Gets article subject
		/// </summary>
		public string Subject
		{
			get { return subject; }
		}

		/// <summary>
		/// Gets article sender
		/// </summary>
		public string From
		{
			get { return from; }
		}

		/// <summary>
		/// Gets article date
		/// </summary>
		public string Date
		{
			get { return date; }
		}

		/// <summary>
		/// Gets message id
		/// </summary>
		public string MessageID
		{
			get { return messageID; }
		}

		/// <summary>
		/// Gets article size in bytes
		/// </summary>
		public long Size
		{
			get { return size; }
		}

		/// <summary>
		/// Gets article lines
		/// </summary>
		public int Lines
		{
			get { return lines; }
		}

		/// <summary>
		/// Gets full headers
		/// </summary>
		public string AllHeaders
		{
			get { return allHeaders; }
		}

		/// <summary>
		/// Gets article refrences
		/// </summary>
		public string[] References
		{
			// Null when the overview line was too short to parse.
			get { return references; }
		}
	}
}
