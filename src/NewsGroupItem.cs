using System;

namespace Expand.Net
{
	/// <summary>
	/// A news group that a news server carries
	/// </summary>
	public class NewsGroupItem
	{
		// group name
		private string name;

		// group description
		private string description;

		// date and time when the group was created
		private DateTime creationDate;

		/// <summary>
		/// Constructor; the group counts as created now
		/// </summary>
		public NewsGroupItem(string name, string description)
		{
			this.name = name;
			this.description = description;
			creationDate = DateTime.Now;
		}

		/// <summary>
		/// Gets group name
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Gets group description, sent for LIST NEWSGROUPS
		/// </summary>
		public string Description
		{
			get { return description; }
		}

		/// <summary>
		/// Gets or sets the local date and time when the group was created, compared for NEWGROUPS
		/// </summary>
		public DateTime CreationDate
		{
			get { return creationDate; }
			set { creationDate = value; }
		}
	}
}
