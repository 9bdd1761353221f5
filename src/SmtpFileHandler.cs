/*
 * Stores each message received by an attached SmtpServer as a numbered file. Final deliveries go
 * to a per-user folder under MailBoxDir, and all others go to RelayDir. Setting Server moves the
 * MessageReceived subscription from the old server to the new one, and Dispose detaches it. File
 * numbers come from a counter shared under lock(this), and the outcome is reported back through
 * e.Action.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Drawing;

namespace Expand.Net
{
	/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="SmtpFileHandler"]/*' />
	[ToolboxBitmap(typeof(SmtpFileHandler), "SmtpFileHandler.bmp")]
	public class SmtpFileHandler : Component
	{
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="MaxTryCount"]/*' />
		public static int MaxTryCount = 1000;
		//---------------------------------------------------------------------
		private SmtpServer server;
		private string mailBoxDir;
		private string relayDir;
		/// <summary>
		/// The last file number tried. It is incremented before each attempt, so after Counter is
		/// set to 0 the first file is MAIL00000001.MSG.
		/// </summary>
		private int counter;
		//---------------------------------------------------------------------
		private void DoMessageReceived(object sender, SmtpMessageReceivedEventArgs e)
		{
			try
			{
				string mailBoxPath;

				// For final delivery, the recipient's account supplies the folder name. Any
				// exception while resolving the account or saving is caught below and reported as
				// ProcessingError.
				if (e.IsFinalDelivery)
				{
					MailUserAccountItem item = Server.UserAccounts.AccountByEmail(e.Recipient);
					mailBoxPath = GetMailBoxPath(item.UserName);
				}
				else
					mailBoxPath = FileUtils.AddTrailingBackSlash(RelayDir);

				lock(this)
				{
					Directory.CreateDirectory(mailBoxPath);
					int tryCount = 0;
					do
					{
						counter++;
						// "{0,8}" right-aligns the number in 8 spaces, and the spaces become
						// zeros. For example, 42 gives MAIL00000042.MSG, while numbers over 8
						// digits get no padding.
						string fileName = mailBoxPath + String.Format("MAIL{0,8}.MSG", counter).Replace(' ', '0');
						try
						{
							if (!File.Exists(fileName))
							{
								// CreateNew fails if the file appeared after the existence check.
								// The IOException is swallowed and the next number is tried.
								using (Stream stream = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write))
									e.Message.SaveToStream(stream);
								break;
							}
						}
						catch (IOException)
						{
						}
						// Existing names and failed writes both count as tries. With MaxTryCount
						// 1000, up to 1001 numbers are tried before the save is given up.
						tryCount++;
					} while (tryCount <= MaxTryCount);
					if (tryCount > MaxTryCount)
						throw new Exception("Cannot save new message");
				}
				// Ok is set only after the file was written.
				e.Action = SmtpMailDataAction.Ok;
			}
			catch
			{
				e.Action = SmtpMailDataAction.ProcessingError;
			}
		}		
		//---------------------------------------------------------------------
		private string GetMailBoxPath(string userName)
		{
			// The user folder sits inside MailBoxDir. Both parts get a trailing backslash, so the
			// result can be prefixed directly to a file name.
			return FileUtils.AddTrailingBackSlash(MailBoxDir) + FileUtils.AddTrailingBackSlash(userName);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="Server"]/*' />
		public SmtpServer Server
		{
			get {return server;}
			set
			{
				// The handler is unhooked from the previous server before the new one is hooked.
				// This keeps it attached to at most one server, and setting the same server again
				// leaves a single subscription.
				CleanEventHandlers();
				server = value;
				InitEventHandlers();
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="MailBoxDir"]/*' />
		[DefaultValue("")]
		public string MailBoxDir
		{
			get {return mailBoxDir; }
			set
			{
				lock(this)
				{
					mailBoxDir = value; 
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="RelayDir"]/*' />
		[DefaultValue("")]
		public string RelayDir
		{
			get {return relayDir; }
			set
			{
				lock(this)
				{
					relayDir = value; 
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="Counter"]/*' />
		[DefaultValue(0)]
		public int Counter
		{
			get {return counter;}
			set
			{
				lock(this)
				{
					counter = value;
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="Dispose1"]/*' />
		protected override void Dispose( bool disposing )
		{
			// The handler is detached so the server no longer calls into a disposed component.
			CleanEventHandlers();
			base.Dispose (disposing);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="CleanEventHandlers"]/*' />
		protected virtual void CleanEventHandlers()
		{
			if (server != null)
				server.MessageReceived -= new SmtpMessageReceivedEventHandler(DoMessageReceived);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="InitEventHandlers"]/*' />
		protected virtual void InitEventHandlers()
		{
			if (server != null)
				server.MessageReceived += new SmtpMessageReceivedEventHandler(DoMessageReceived);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpFileHandler.xml" path='docs/member[@name="Constructor"]/*' />
		public SmtpFileHandler() : base()
		{
		}
	}
}
