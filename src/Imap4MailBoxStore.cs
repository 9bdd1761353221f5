/*
 * Saves and restores one IMAP mailbox's local state as a versioned binary record: version,
 * subscribed flag, UIDNext, UIDValidity, then Data as an int. Load must read the fields in the
 * order Save writes them.
 */
using System.IO;

namespace Expand.Net
{
	public class Imap4MailBoxStore
	{
        public const string LoadError = "Cannot load mailbox settings";

		public static int Version = 1;
		private Imap4MailBoxItem mailBox;

		public Imap4MailBoxStore(Imap4MailBoxItem mailBox)
		{
			this.mailBox = mailBox;
		}

		public virtual void Load(Stream stream)
		{
			NonClosingBinaryReader reader = new NonClosingBinaryReader(stream);

			// A different version throws StreamError before the mailbox is changed.
			if (reader.ReadInt32() != Version)
			{
                throw new StreamError(LoadError);				
			}

			this.MailBox.IsSubscribed = reader.ReadBool();
			this.MailBox.UIDNext      = reader.ReadInt32();
			this.MailBox.UIDValidity  = reader.ReadString();
			int data                  = reader.ReadInt32();
			
			// Save writes 0 for null Data, so any stored value of zero or below loads back as
			// null.
			if (data > 0)
			{
				this.MailBox.Data = data;
			}
			else
			{
				this.MailBox.Data = null;
			}
		}
		
		public virtual void Save(Stream stream)
		{
			NonClosingBinaryWriter writer = new NonClosingBinaryWriter(stream);

			writer.Write(Version);
			writer.Write(this.MailBox.IsSubscribed);
			writer.Write(this.MailBox.UIDNext);
			writer.Write(this.MailBox.UIDValidity);
			
			if (this.MailBox.Data != null)
			{
				writer.Write((int) this.MailBox.Data);
			}
			else
			{
				writer.Write(0);
			}
		}

		public Imap4MailBoxItem MailBox
		{
			get { return this.mailBox; }
		}
	}
}
