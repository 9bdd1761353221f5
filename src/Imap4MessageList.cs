namespace Expand.Net
{
	using System;
	using System.Collections;

	/// <summary>
	/// Defines a collection class to manipulate the messages of the IMAP4 
	/// protocol efficiently.
	/// </summary>
	public class Imap4MessageList : CollectionBase
	{
		/// <summary>
		/// Maps one message-set token to a zero-based index in this list, or -1 when it matches no
		/// message. "*" gives the last message, or for UIDs the last one that has a UID.
		/// </summary>
		private int GetSeqNum(string source, Hashtable uids, bool useUid)
		{
			if (source == "*")
			{
				return (useUid ? uids.Count : this.Count) - 1;
			}

			// Non-numeric input becomes 0, which never matches: as a sequence number it drops to
			// -1, and as a UID it matches only if a message has UID 0.
			int num = StringUtils.StrToIntDef(source, 0);

			if (useUid)
			{
				object indexObj = uids[num];

				if (indexObj != null)
				{
					return (int)indexObj;
				}
			}
			else
			{
				// Sequence numbers are one-based, so "3" selects index 2.
				num--;

				if (num > -1 && num < this.Count)
				{
					return num;
				}
			}
    
			return -1;
		}

		/// <summary>
		/// The UID one end of a UID range stands for: "*" is the highest UID in use.
		/// </summary>
		private int GetUidBound(string source, Hashtable uids)
		{
			return source == "*" && uids.Count > 0 ? this[uids.Count - 1].UID : StringUtils.StrToIntDef(source, 0);
		}

		/// <summary>
		/// Maps each UID to its index. Add keeps messages with UIDs ahead of those without, so the
		/// scan stops at the first negative UID.
		/// </summary>
		private Hashtable GetUidList()
		{
			Hashtable uids = new Hashtable();

			for (int i = 0; i < this.Count; i++) 
			{
				if (this[i].UID < 0)
				{
					break;
				}

				uids.Add(this[i].UID, i);
			}

			return uids;
		}

		private void InitMessageIDs()
		{
			for (int i = 0; i < this.Count; i++)
			{
				this[i].ID = i + 1;
			}
		}

		/// <summary>
		/// Adds a message item in the collection.
		/// </summary>
		public void Add(Imap4MessageItem item)
		{
			// Walks back from the end to just after the last message with a smaller non-negative
			// UID, keeping UIDs in ascending order. Items without a UID are always appended.
			int i = this.Count;

			if (item.UID > -1)
			{
				for (; i > 0; i--)
				{
					if (this[i - 1].UID > -1 && this[i - 1].UID < item.UID)
					{
						break;
					}
				}
			}

			if (i >= List.Count)
			{
				List.Add(item);
			}
			else
			{
				List.Insert(i, item);
			}
		}

		public Imap4MessageList SelectMessages(string messageSet, bool useUid)
		{
			// IDs are renumbered first so that each message's ID matches its current position.
			this.InitMessageIDs();
			Imap4MessageList result = new Imap4MessageList();
			string[] items = StringUtils.ExtractQuotedWords(messageSet, ',');
			Hashtable uids = this.GetUidList();

			for (int i = 0; i < items.Length; i++) 
			{
				string[] range = StringUtils.ExtractQuotedWords(items[i], ':');

				if (range.Length == 1)
				{
					int seqNum = this.GetSeqNum(range[0], uids, useUid);

					if (seqNum > -1)
					{
						result.Add(this[seqNum]);
					}
				}
				else if (range.Length > 1 && useUid)
				{
					// A UID range holds each message whose UID lies between its ends, which need not
					// be UIDs in use; "*" stands for the highest one.
					int first = this.GetUidBound(range[0], uids);
					int last  = this.GetUidBound(range[1], uids);
					for (int j = 0; j < uids.Count; j++)
					{
						if (Math.Min(first, last) <= this[j].UID && this[j].UID <= Math.Max(first, last))
						{
							result.Add(this[j]);
						}
					}
				}
				else if (range.Length > 1)
				{
					int fromIndex = this.GetSeqNum(range[0], uids, useUid);
					int toIndex   = this.GetSeqNum(range[1], uids, useUid);

					// A reversed range such as "5:2" selects the same messages as "2:5".
					if (fromIndex > toIndex)
					{
						int k = fromIndex;
						fromIndex = toIndex;
						toIndex = k;
					}

					// If one end fails to resolve (-1), the range starts at the first message,
					// because the -1 sorts lowest and is skipped below.
					for (int j = fromIndex; j <= toIndex; j++) 
					{
						if (j > -1)
						{
							result.Add(this[j]);
						}
					}
				}
			}

			return result;
		}

		public Imap4MessageList SelectByFlag(MailMessageFlags flags)
		{
			this.InitMessageIDs();
			Imap4MessageList result = new Imap4MessageList();

			foreach (Imap4MessageItem item in this) 
			{
				// Matches when the message has any of the requested flags, not all of them.
				if ((item.Flags & flags) > 0)
				{
					result.Add(item);
				}
			}

			return result;
		}

		public Imap4MessageItem FindByName(string name)
		{
			foreach (Imap4MessageItem item in this) 
			{
				if (item.Name == name)
				{
					return item;
				}
			}

			return null;
		}

		/// <summary>
		/// Specifies the current <see cref="Imap4MessageItem"/> within the collection.
		/// </summary>
		public Imap4MessageItem this[int index]
		{
			get
			{
				return (Imap4MessageItem)InnerList[index];
			}
		}
	}
}
