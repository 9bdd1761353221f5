/*
 * Saves and restores a list of IMAP message entries as a versioned binary record: version, count,
 * then each message's name, UID, flags as an int and date as ticks. Load reads these in the same
 * order.
 */
using System;
using System.IO;

namespace Expand.Net
{
	public class Imap4MessageStore
	{
        public const string LoadError = "Cannot load messages";

        public static int Version = 2;

		private Imap4MessageList messages;
		
		public Imap4MessageStore(Imap4MessageList messages)
		{
			this.messages = messages;
		}

		public virtual void Load(Stream stream)
		{
			NonClosingBinaryReader reader = new NonClosingBinaryReader(stream);

			// A different version throws before Clear, so Messages is left as it was.
			if (reader.ReadInt32() != Version)
			{
                throw new StreamError(LoadError);
			}
						
			this.Messages.Clear();

			int count = reader.ReadInt32();

			// Each item is added before its fields are read, so a read failure partway leaves a
			// partly filled last item in the list.
			for (int i = 0; i < count; ++i)
			{
				Imap4MessageItem item = new Imap4MessageItem();
				this.Messages.Add(item);
				
				item.Name  = reader.ReadString();
				item.UID   = reader.ReadInt32();
				item.Flags = (MailMessageFlags) reader.ReadInt32();
				// Only the ticks are stored, so the DateTime Kind is not kept and loads as
				// Unspecified.
				item.Date  = new DateTime(reader.ReadInt64());
			}			
		}
		
		public virtual void Save(Stream stream)
		{
			NonClosingBinaryWriter writer = new NonClosingBinaryWriter(stream);

			writer.Write(Version);
			writer.Write(this.Messages.Count);
						
			foreach (Imap4MessageItem item in this.Messages)
			{
				writer.Write(item.Name);
				writer.Write(item.UID);
				writer.Write((int)item.Flags);
				writer.Write(item.Date.Ticks);
			}
		}

		public Imap4MessageList Messages
		{
			get { return this.messages; }
		}
	}
}
