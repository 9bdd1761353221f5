/*
 * Keeps IMAP mailboxes as folders on disk and messages as files inside them, and answers the
 * mailbox and message events of the Imap4Server assigned to Server. A user's mailboxes live under
 * MailBoxDir, with the user's own folder as INBOX. Optional shared mailboxes live under
 * SharedFolders. Each mailbox folder holds an info file with the mailbox state and a messages info
 * file with each message file's UID and flags. Message dates are kept as the files' last write
 * times. Each handler locks the component, so requests from several connections run one at a time,
 * and most of them catch I/O and access errors and report them as Success = false.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Expand.Net
{
	#region Imap4FileHandler

	[ToolboxBitmap( typeof( Imap4FileHandler ), "Imap4FileHandler.bmp" )]
	public class Imap4FileHandler : Component
	{
		/// <summary>
		/// Default name of the mailbox state file written into every mailbox folder; the
		/// MailBoxInfoFile property can replace it per instance.
		/// </summary>
		public const string ImapMailBoxInfoFile = "imap.dat";
		public const string ImapMessagesInfoFile = "messages.dat";
		/// <summary>
		/// Static, so it is shared by all instances: DoAppendMessage makes this many tries plus one
		/// to find an unused message file name before it gives up.
		/// </summary>
		public static int MaxTryCount = 1000;

		private Imap4Server server;
		private string mailBoxDir;
		private string mailBoxInfoFile;
		private string messagesInfoFile;
		/// <summary>
		/// Root folder whose subfolders are listed for every user and used in place of a user's own
		/// folder when that folder lacks the mailbox.
		/// </summary>
		private string sharedFolders;

		/// <summary>
		/// Root folder of one user's mailboxes: MailBoxDir and the user name, each passed through
		/// AddTrailingBackSlash so that later parts can be appended directly.
		/// </summary>
		private string GetMailBoxRoot( string userName )
		{
			return FileUtils.AddTrailingBackSlash( MailBoxDir ) + FileUtils.AddTrailingBackSlash( userName );
		}

		/// <summary>
		/// Gives the mailbox's path relative to a root folder; INBOX in any letter case and an
		/// empty name map to the root itself. The separator comes from Server, so Server must be
		/// set. With '/' as separator, "Work/Old" becomes "Work\Old".
		/// </summary>
		private string MailBoxToPath( string mailBox )
		{
			if ( StringUtils.IsEmpty( mailBox ) || "INBOX" == mailBox.ToUpper( CultureInfo.InvariantCulture ) )
				return string.Empty;
			string path = mailBox.Replace( Server.MailBoxSeparator, '\\' );
			// The path is kept inside the folder it is joined to: a level of dots and spaces alone
			// ("..", or ".. " that Windows reads as "..") would lead out of it, or back onto it.
			foreach ( string level in path.Split( '\\', '/' ) )
				if ( level.Length != 0 && level.Trim( '.', ' ' ).Length == 0 )
					throw new UnauthorizedAccessException( "Invalid mailbox name: " + mailBox );
			return path;
		}

		/// <summary>
		/// Looks in the user's own folder first and falls back to the same relative path under
		/// SharedFolders only when the user's folder does not exist and the shared root does. The
		/// fallback is returned whether or not it exists, so callers test Directory.Exists
		/// themselves. A name found in both places resolves to the user's copy.
		/// </summary>
		private string GetMailBoxPath( string userName, string mailBox )
		{
			string path = GetMailBoxRoot( userName ) + FileUtils.AddTrailingBackSlash( MailBoxToPath( mailBox ) );
			if ( HasSharedFolders() && !Directory.Exists( path ) )
				path = FileUtils.AddTrailingBackSlash( SharedFolders ) + FileUtils.AddTrailingBackSlash( MailBoxToPath( mailBox ) );
			return path;
		}

		// A new mailbox is made in the user's folder: GetMailBoxPath's shared folder stands in
		// only for a mailbox that is there already.
		private string GetNewMailBoxPath( string userName, string mailBox )
		{
			string path = GetMailBoxPath( userName, mailBox );
			// An existing folder is returned unchanged, own or shared, so that callers see that it
			// exists and refuse to create over it.
			if ( Directory.Exists( path ) )
				return path;
			return GetMailBoxRoot( userName ) + FileUtils.AddTrailingBackSlash( MailBoxToPath( mailBox ) );
		}

		/// <summary>
		/// Checked again on every call, so a shared root that is removed while running simply stops
		/// being used.
		/// </summary>
		private bool HasSharedFolders()
		{
			return !StringUtils.IsEmpty( SharedFolders ) && Directory.Exists( SharedFolders );
		}

		/// <summary>
		/// Case-insensitive prefix test against SharedFolders as configured; create, delete and
		/// rename use it to refuse any change inside the shared tree.
		/// </summary>
		private bool IsSharedFolder( string mailboxPath )
		{
			if ( StringUtils.IsEmpty( mailboxPath ) || !HasSharedFolders() )
				return false;
			string shared = SharedFolders.ToUpper( CultureInfo.InvariantCulture );
			return mailboxPath.ToUpper( CultureInfo.InvariantCulture ).IndexOf( shared ) == 0;
		}

		/// <summary>
		/// Depth-first walk. Each subfolder becomes a mailbox named rootMailBox plus the folder
		/// name, and its children get that name plus the separator as prefix. Folders Work\Old give
		/// "Work" and then "Work/Old". Each visited folder gets its info file created if missing,
		/// so listing can write to disk.
		/// </summary>
		private void CollectMailBoxes( Imap4MailBoxList mailBoxes, string path, string rootMailBox )
		{
			string[] dirs = Directory.GetDirectories( path );
			foreach ( string subDir in dirs )
			{
				DirectoryInfo dirInfo = new DirectoryInfo( subDir );
				Imap4MailBoxItem mailBox = new Imap4MailBoxItem( rootMailBox + dirInfo.Name );
				CollectMailBoxInfo( mailBox, subDir );
				mailBoxes.Add( mailBox );
				CollectMailBoxes(
					mailBoxes,
					subDir,
					rootMailBox + dirInfo.Name + Server.MailBoxSeparator );
			}
		}

		/// <summary>
		/// The folder's last write time in ticks as a decimal string, or "0" for a missing folder.
		/// It is called only when a mailbox's info file is first created, so after that the stored
		/// value holds.
		/// </summary>
		private string GenUidValidity( string mailboxPath )
		{
			if ( !Directory.Exists( mailboxPath ) )
				return "0";
			DirectoryInfo mailbox = new DirectoryInfo( mailboxPath );
			return mailbox.LastWriteTime.Ticks.ToString();
		}

		/// <summary>
		/// DoAppendMessage's file name counter travels in the item's Data slot as a boxed int.
		/// </summary>
		private void SetCounter( Imap4MailBoxItem item, int counter )
		{
			item.Data = counter;
		}

		/// <summary>
		/// Returns 0 when Data holds nothing; any other Data value must be an int for the cast to
		/// succeed.
		/// </summary>
		private int GetCounter( Imap4MailBoxItem item )
		{
			if ( item.Data != null )
				return ( int )item.Data;
			return 0;
		}

		/// <summary>
		/// Loads the mailbox state from its info file. On the first visit it sets defaults instead
		/// (unsubscribed, UIDNext 1, UIDValidity from the folder time, counter 0) and writes them,
		/// so later visits read the same UIDValidity.
		/// </summary>
		private void CollectMailBoxInfo( Imap4MailBoxItem item, string mailboxPath )
		{
			Imap4MailBoxStore store = new Imap4MailBoxStore( item );
			string infoFile = FileUtils.AddTrailingBackSlash( mailboxPath ) + MailBoxInfoFile;
			if ( !File.Exists( infoFile ) )
			{
				item.IsSubscribed = false;
				item.UIDNext = 1;
				item.UIDValidity = GenUidValidity( mailboxPath );
				SetCounter( item, 0 );
				using ( Stream stream = new FileStream( infoFile,
					FileMode.Create, FileAccess.Write ) )
					store.Save( stream );
			}
			else
				using ( Stream stream = new FileStream( infoFile,
					FileMode.Open, FileAccess.Read ) )
					store.Load( stream );
		}

		/// <summary>
		/// FileMode.Create truncates, so the file always holds exactly the item's current state.
		/// </summary>
		private void UpdateMailBoxInfo( string infoFile, Imap4MailBoxItem mailBox )
		{
			Imap4MailBoxStore store = new Imap4MailBoxStore( mailBox );
			using ( Stream stream = new FileStream( infoFile,
				FileMode.Create, FileAccess.Write ) )
				store.Save( stream );
		}

		/// <summary>
		/// Read, change and rewrite of the messages info file. The entry is found by the full
		/// message file name or added with the constructor's UID of -1, then it gets the new flags.
		/// The date goes into the file's last write time, and a failure there is ignored so that
		/// the flags are still saved.
		/// </summary>
		private void UpdateMessageInfo( string msgInfoFile, string messageFile, MailMessageFlags flags, DateTime date )
		{
			Imap4MessageList msgList = new Imap4MessageList();
			if ( File.Exists( msgInfoFile ) )
				using ( Stream stream = new FileStream( msgInfoFile,
					FileMode.Open, FileAccess.Read ) )
					new Imap4MessageStore( msgList ).Load( stream );

			Imap4MessageItem message = msgList.FindByName( messageFile );
			if ( message == null )
			{
				message = new Imap4MessageItem( messageFile );
				msgList.Add( message );
			}
			message.Flags = flags;
			try
			{
				FileInfo info = new FileInfo( messageFile );
				info.LastWriteTime = date;
			}
			catch ( UnauthorizedAccessException )
			{
			}
			catch ( IOException )
			{
			}
			using ( Stream stream = new FileStream( msgInfoFile,
				FileMode.Create, FileAccess.Write ) )
				new Imap4MessageStore( msgList ).Save( stream );
		}

		/// <summary>
		/// With no selected mailbox, the list holds INBOX from the user's root, then the user's
		/// subfolders, then the shared root's subfolders named relative to that root, so a name
		/// present in both trees appears twice. With a selection, it returns only that mailbox if
		/// its folder resolves.
		/// </summary>
		private void DoGetMailBoxes(
			object sender,
			Imap4GetMailBoxesEventArgs e )
		{
			lock ( this )
			{
				string rootPath = GetMailBoxRoot( e.Connection.UserName );
				if ( StringUtils.IsEmpty( e.SelectedMailBox ) )
				{
					if ( Directory.Exists( rootPath ) )
					{
						// INBOX keeps its state in the info file of the user's root folder itself.
						Imap4MailBoxItem mailbox = new Imap4MailBoxItem( "INBOX" );
						CollectMailBoxInfo( mailbox, rootPath );
						e.MailBoxes.Add( mailbox );
						CollectMailBoxes( e.MailBoxes, rootPath, string.Empty );
					}
					if ( HasSharedFolders() )
						CollectMailBoxes(
							e.MailBoxes,
							FileUtils.AddTrailingBackSlash( SharedFolders ),
							string.Empty );
				}
				else
				{
					rootPath = GetMailBoxPath( e.Connection.UserName, e.SelectedMailBox );
					if ( Directory.Exists( rootPath ) )
					{
						Imap4MailBoxItem mailbox = new Imap4MailBoxItem( e.SelectedMailBox );
						CollectMailBoxInfo( mailbox, rootPath );
						e.MailBoxes.Add( mailbox );
					}
				}
			}
		}

		/// <summary>
		/// Writes only when the info file already exists, so it never creates a mailbox. Success
		/// keeps its default of true even when nothing is written.
		/// </summary>
		private void DoUpdateMailBox(
			object sender,
			Imap4UpdateMailBoxEventArgs e )
		{
			lock ( this )
			{
				string infoFile = GetMailBoxPath( e.Connection.UserName, e.MailBox.Name ) + MailBoxInfoFile;
				if ( File.Exists( infoFile ) )
					UpdateMailBoxInfo( infoFile, e.MailBox );
			}
		}

		/// <summary>
		/// Refuses INBOX, an existing folder and any path in the shared tree. CreateDirectory also
		/// creates missing parents, so "A/B" creates A as well.
		/// </summary>
		private void DoCreateMailBox( object sender, Imap4MailBoxEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				if ( "INBOX" == e.MailBox.ToUpper( CultureInfo.InvariantCulture ) )
					return;
				string path = GetNewMailBoxPath( e.Connection.UserName, e.MailBox );
				if ( Directory.Exists( path ) || IsSharedFolder( path ) )
					return;
				try
				{
					Directory.CreateDirectory( path );
					e.Success = true;
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Deletes only leaf mailboxes: a folder with subfolders is refused. The recursive delete
		/// then removes the message and info files inside it.
		/// </summary>
		private void DoDeleteMailBox( object sender, Imap4MailBoxEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				if ( "INBOX" == e.MailBox.ToUpper( CultureInfo.InvariantCulture ) )
					return;
				string path = GetMailBoxPath( e.Connection.UserName, e.MailBox );
				if ( !Directory.Exists( path ) || IsSharedFolder( path ) )
					return;
				string[] dirs = Directory.GetDirectories( path );
				if ( dirs != null && 0 < dirs.Length )
					return;
				try
				{
					Directory.Delete( path, true );
					e.Success = true;
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Both names are checked against INBOX, existence and the shared tree. Directory.Move
		/// throws an IOException for a missing target parent or a move across volumes, which ends
		/// as Success = false.
		/// </summary>
		private void DoRenameMailBox(
			object sender,
			Imap4RenameMailBoxEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				if ( "INBOX" == e.CurrentName.ToUpper( CultureInfo.InvariantCulture ) ||
					"INBOX" == e.NewName.ToUpper( CultureInfo.InvariantCulture ) )
					return;
				string path = GetMailBoxPath( e.Connection.UserName, e.CurrentName );
				string newPath = GetNewMailBoxPath( e.Connection.UserName, e.NewName );
				if ( !Directory.Exists( path ) || IsSharedFolder( path ) ||
					Directory.Exists( newPath ) || IsSharedFolder( newPath ) )
					return;
				try
				{
					Directory.Move( path, newPath );
					e.Success = true;
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Lists the *.MSG files as the mailbox's messages. Stored UID and flags are looked up in
		/// the messages info file, which is only read here, never written.
		/// </summary>
		private void DoGetMessages( object sender, Imap4MessagesEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				try
				{
					string mailBoxPath = GetMailBoxPath( e.Connection.UserName, e.MailBox );
					if ( !Directory.Exists( mailBoxPath ) )
						return;
					string msgInfoFile = mailBoxPath + MessagesInfoFile;
					Imap4MessageList msgList = new Imap4MessageList();
					if ( File.Exists( msgInfoFile ) )
						using ( Stream stream = new FileStream( msgInfoFile,
							FileMode.Open, FileAccess.Read ) )
							new Imap4MessageStore( msgList ).Load( stream );
					string[] msgs = Directory.GetFiles( mailBoxPath, "*.MSG" );
					// Names are built as AppendMessage builds them, so that they match the stored
					// ones where GetFiles joins folder and file in another form (Mono).
					for ( int i = 0; i < msgs.Length; i++ )
						msgs[i] = mailBoxPath + Path.GetFileName( msgs[i] );
					// Numbers and new UIDs follow the append order that the names hold, not the
					// order the file system lists them in.
					Array.Sort( msgs, StringComparer.Ordinal );
					// Walks backwards so that RemoveAt does not shift entries not yet visited.
					for ( int i = msgList.Count - 1; -1 < i; i-- )
					{
						Imap4MessageItem msg = msgList[i];
						if ( Array.IndexOf<string>( msgs, msg.Name ) < 0 )
							msgList.RemoveAt( i );
					}
					foreach ( string file in msgs )
					{
						Imap4MessageItem msg = msgList.FindByName( file );
						// A fresh item per file. A file with no stored entry keeps UID -1 and no
						// flags, and DoUpdateMessages later takes the caller's UID for it.
						Imap4MessageItem message = new Imap4MessageItem( file );
						if ( msg != null )
						{
							message.UID = msg.UID;
							message.Flags = msg.Flags;
						}
						FileInfo info = new FileInfo( file );
						// The date is read back from the file time that UpdateMessageInfo or
						// DoUpdateMessages set.
						message.Date = info.LastWriteTime;
						e.Messages.Add( message );
					}
					e.Success = true;
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Merges the caller's list into the messages info file. Only entries whose file exists are
		/// touched: a new entry takes the caller's UID, and a stored UID is kept unless it is still
		/// negative, so an assigned UID is never changed. Flags are always replaced and the file
		/// time is set to the message date. Stored entries not named in the list stay in the file.
		/// </summary>
		private void DoUpdateMessages( object sender, Imap4MessagesEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				try
				{
					string msgInfoFile = GetMailBoxPath( e.Connection.UserName, e.MailBox ) + MessagesInfoFile;
					Imap4MessageList msgList = new Imap4MessageList();
					if ( File.Exists( msgInfoFile ) )
						using ( Stream stream = new FileStream( msgInfoFile,
							FileMode.Open, FileAccess.Read ) )
							new Imap4MessageStore( msgList ).Load( stream );
					foreach ( Imap4MessageItem message in e.Messages )
					{
						if ( File.Exists( message.Name ) )
						{
							Imap4MessageItem msg = msgList.FindByName( message.Name );
							if ( msg == null )
							{
								msg = new Imap4MessageItem( message.Name );
								msg.UID = message.UID;
								msgList.Add( msg );
							}
							else if ( msg.UID < 0 )
								msg.UID = message.UID;
							msg.Flags = message.Flags;
							try
							{
								FileInfo info = new FileInfo( message.Name );
								info.LastWriteTime = message.Date;
							}
							catch ( UnauthorizedAccessException )
							{
							}
							catch ( IOException )
							{
							}
						}
					}
					using ( Stream stream = new FileStream( msgInfoFile,
						FileMode.Create, FileAccess.Write ) )
						new Imap4MessageStore( msgList ).Save( stream );
					e.Success = true;
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Works from the full path in Message.Name. The messages info entry stays, and
		/// DoGetMessages skips names whose file is gone.
		/// </summary>
		private void DoDeleteMessage( object sender, Imap4MessageEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				try
				{
					if ( File.Exists( e.Message.Name ) )
					{
						File.Delete( e.Message.Name );
						e.Success = true;
					}
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Loads the whole message file into the caller's collection.
		/// </summary>
		private void DoGetMessageSource( object sender, Imap4GetMessageSourceEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				try
				{
					if ( File.Exists( e.MessageName ) )
					{
						using ( Stream stream = new FileStream( e.MessageName,
							FileMode.Open, FileAccess.Read ) )
							e.MessageSource.LoadFromStream( stream );
						e.Success = true;
					}
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// CollectMailBoxInfo creates the info file if needed and supplies the counter. A missing
		/// mailbox folder makes the FileStream throw DirectoryNotFoundException, an IOException, so
		/// the append ends with Success = false.
		/// </summary>
		private void DoAppendMessage( object sender, Imap4AppendMessageEventArgs e )
		{
			lock ( this )
			{
				e.Success = false;
				try
				{
					string mailBoxPath = GetMailBoxPath( e.Connection.UserName, e.MailBox );
					Imap4MailBoxItem mailBox = new Imap4MailBoxItem( e.MailBox );
					CollectMailBoxInfo( mailBox, mailBoxPath );
					int counter = GetCounter( mailBox );
					string msgPath;
					int i = 0;
					do
					{
						counter++;
						// Width 8 pads with spaces, which become zeros: counter 42 gives
						// MAIL00000042.MSG. Zero padding keeps ordinal order equal to numeric
						// order for DoGetMessages.
						msgPath = mailBoxPath + string.Format( "MAIL{0,8}.MSG",
							counter ).Replace( ' ', '0' );
						try
						{
							if ( !File.Exists( msgPath ) )
							{
								// CreateNew fails if another process took the name after the
								// Exists check; that IOException is caught and the next number is
								// tried.
								using ( Stream stream = new FileStream( msgPath,
									FileMode.CreateNew, FileAccess.Write ) )
									e.MessageSource.SaveToStream( stream );
								break;
							}
						}
						catch ( IOException )
						{
						}
					}
					while ( ++i <= MaxTryCount );
					// The loop runs for i from 0 to MaxTryCount, so 1001 tries by default. Only
					// when all of them fail does i reach MaxTryCount + 1. This exception is not
					// caught below and so reaches the server.
					if ( MaxTryCount < i )
						throw new Exception( "Cannot save new message" );
					// Saving the last used number makes the next append start right after it.
					SetCounter( mailBox, counter );
					UpdateMailBoxInfo( mailBoxPath + MailBoxInfoFile, mailBox );
					UpdateMessageInfo(
						mailBoxPath + MessagesInfoFile,
						msgPath,
						e.Flags,
						e.Date );
					e.Success = true;
				}
				catch ( UnauthorizedAccessException )
				{
				}
				catch ( IOException )
				{
				}
			}
		}

		/// <summary>
		/// Unhooks from the server when disposing, so the server stops calling into a disposed
		/// component.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
				CleanEventHandlers();
			base.Dispose( disposing );
		}

		/// <summary>
		/// Removal works with new delegate instances because delegates compare equal by target and
		/// method.
		/// </summary>
		protected virtual void CleanEventHandlers()
		{
			if ( server != null )
			{
				server.GetMailBoxes -= new Imap4GetMailBoxesEventHandler( DoGetMailBoxes );
				server.UpdateMailBox -= new Imap4UpdateMailBoxEventHandler( DoUpdateMailBox );
				server.CreateMailBox -= new Imap4MailBoxEventHandler( DoCreateMailBox );
				server.DeleteMailBox -= new Imap4MailBoxEventHandler( DoDeleteMailBox );
				server.RenameMailBox -= new Imap4RenameMailBoxEventHandler( DoRenameMailBox );
				server.GetMessages -= new Imap4MessagesEventHandler( DoGetMessages );
				server.UpdateMessages -= new Imap4MessagesEventHandler( DoUpdateMessages );
				server.DeleteMessage -= new Imap4MessageEventHandler( DoDeleteMessage );
				server.GetMessageSource -= new Imap4GetMessageSourceEventHandler( DoGetMessageSource );
				server.AppendMessage -= new Imap4AppendMessageEventHandler( DoAppendMessage );
			}
		}

		/// <summary>
		/// Subscribes all ten handlers. Calling it twice without CleanEventHandlers would subscribe
		/// them twice, which the Server setter avoids.
		/// </summary>
		protected virtual void InitEventHandlers()
		{
			if ( server != null )
			{
				server.GetMailBoxes += new Imap4GetMailBoxesEventHandler( DoGetMailBoxes );
				server.UpdateMailBox += new Imap4UpdateMailBoxEventHandler( DoUpdateMailBox );
				server.CreateMailBox += new Imap4MailBoxEventHandler( DoCreateMailBox );
				server.DeleteMailBox += new Imap4MailBoxEventHandler( DoDeleteMailBox );
				server.RenameMailBox += new Imap4RenameMailBoxEventHandler( DoRenameMailBox );
				server.GetMessages += new Imap4MessagesEventHandler( DoGetMessages );
				server.UpdateMessages += new Imap4MessagesEventHandler( DoUpdateMessages );
				server.DeleteMessage += new Imap4MessageEventHandler( DoDeleteMessage );
				server.GetMessageSource += new Imap4GetMessageSourceEventHandler( DoGetMessageSource );
				server.AppendMessage += new Imap4AppendMessageEventHandler( DoAppendMessage );
			}
		}

		public Imap4FileHandler()
		{
			this.mailBoxDir = string.Empty;
			this.mailBoxInfoFile = ImapMailBoxInfoFile;
			this.messagesInfoFile = ImapMessagesInfoFile;
			this.sharedFolders = string.Empty;
		}

		/// <summary>
		/// Unhooks the old server before assigning and hooking the new one; assigning null just
		/// unhooks.
		/// </summary>
		public Imap4Server Server
		{
			set
			{
				lock ( this )
				{
					CleanEventHandlers();
					server = value;
					InitEventHandlers();
				}
			}
			get { return server; }
		}

		/// <summary>
		/// Read on every request, so a change applies to later requests only; existing folders are
		/// not moved. The setters lock, so a change waits for a running handler.
		/// </summary>
		[DefaultValue( "" )]
		public string MailBoxDir
		{
			set { lock ( this ) { mailBoxDir = value; } }
			get { return mailBoxDir; }
		}

		/// <summary>
		/// File name joined to each mailbox folder path by the handlers.
		/// </summary>
		[DefaultValue( Imap4FileHandler.ImapMailBoxInfoFile )]
		public string MailBoxInfoFile
		{
			set { lock ( this ) { mailBoxInfoFile = value; } }
			get { return mailBoxInfoFile; }
		}

		[DefaultValue( Imap4FileHandler.ImapMessagesInfoFile )]
		public string MessagesInfoFile
		{
			set { lock ( this ) { messagesInfoFile = value; } }
			get { return messagesInfoFile; }
		}

		[DefaultValue( "" )]
		public string SharedFolders
		{
			set { lock ( this ) { sharedFolders = value; } }
			get { return sharedFolders; }
		}
	}

	#endregion

	#region Imap4 Event Arguments and Delegates

	/// <summary>
	/// Server error that also carries the IMAP command tag; the two-argument constructor leaves Tag
	/// empty.
	/// </summary>
	[Serializable]
	public class Imap4ServerError : TcpCommandServerError
	{
		private string tag;

		public Imap4ServerError( string message, int errorCode )
			: base( message, errorCode )
		{
			this.tag = string.Empty;
		}

		public Imap4ServerError( string tag, string command, string message, int errorCode )
			: base( command, message, errorCode )
		{
			this.tag = tag;
		}

		public Imap4ServerError( string tag, string command, string message, int errorCode, bool needClose )
			: base( command, message, errorCode, needClose )
		{
			this.tag = tag;
		}

		public Imap4ServerError( string tag, string command, string message, int errorCode, Exception exception )
			: base( command, message, errorCode, exception )
		{
			this.tag = tag;
		}

		public Imap4ServerError( string tag, string command, string message, int errorCode, Exception exception, bool needClose )
			: base( command, message, errorCode, exception, needClose )
		{
			this.tag = tag;
		}

		public string Tag
		{
			get { return tag; }
		}
	}

	/// <summary>
	/// Base of the event arguments: the connection whose request raised the event, from which the
	/// handlers here take UserName.
	/// </summary>
	public class Imap4ConnectionEventArgs : EventArgs
	{
		private Imap4CommandConnection connection;

		public Imap4ConnectionEventArgs( Imap4CommandConnection connection )
		{
			this.connection = connection;
		}

		public Imap4CommandConnection Connection
		{
			get { return connection; }
		}
	}

	/// <summary>
	/// IsAuthorized and Handled start false and are set by the handler; the handler may also
	/// replace Account.
	/// </summary>
	public class Imap4AuthenticateEventArgs : Imap4ConnectionEventArgs
	{
		private MailUserAccountItem account;
		private string userName;
		private bool isAuthorized;
		private bool handled;

		public Imap4AuthenticateEventArgs(
			Imap4CommandConnection connection,
			MailUserAccountItem account,
			string userName ) : base( connection )
		{
			this.account = account;
			this.userName = userName;
			this.isAuthorized = false;
			this.handled = false;
		}

		public MailUserAccountItem Account
		{
			set { account = value; }
			get { return account; }
		}

		public string UserName
		{
			get { return userName; }
		}

		public bool IsAuthorized
		{
			set { isAuthorized = value; }
			get { return isAuthorized; }
		}

		public bool Handled
		{
			set { handled = value; }
			get { return handled; }
		}
	}

	/// <summary>
	/// Success starts true, and DoUpdateMailBox leaves it that way.
	/// </summary>
	public class Imap4UpdateMailBoxEventArgs : Imap4ConnectionEventArgs
	{
		private bool success;
		private Imap4MailBoxItem mailBox;

		public Imap4UpdateMailBoxEventArgs( Imap4CommandConnection connection, Imap4MailBoxItem mailBox )
			: base( connection )
		{
			this.mailBox = mailBox;
			this.success = true;
		}

		public Imap4MailBoxItem MailBox
		{
			get { return mailBox; }
		}

		public bool Success
		{
			set { success = value; }
			get { return success; }
		}
	}

	/// <summary>
	/// The first constructor leaves SelectedMailBox empty, which DoGetMailBoxes reads as a request
	/// for every mailbox.
	/// </summary>
	public class Imap4GetMailBoxesEventArgs : Imap4ConnectionEventArgs
	{
		private string selectedMailBox;
		private Imap4MailBoxList mailBoxes;

		public Imap4GetMailBoxesEventArgs(
			Imap4CommandConnection connection,
			Imap4MailBoxList mailBoxes ) : base( connection )
		{
			selectedMailBox = string.Empty;
			this.mailBoxes = mailBoxes;
		}

		public Imap4GetMailBoxesEventArgs(
			Imap4CommandConnection connection,
			Imap4MailBoxList mailBoxes,
			string selectedMailBox ) : base( connection )
		{
			this.selectedMailBox = selectedMailBox;
			this.mailBoxes = mailBoxes;
		}

		public string SelectedMailBox
		{
			get { return selectedMailBox; }
		}

		public Imap4MailBoxList MailBoxes
		{
			get { return mailBoxes; }
		}
	}

	/// <summary>
	/// Success starts true; the handlers in Imap4FileHandler set it false first and true only when
	/// the work is done.
	/// </summary>
	public class Imap4MailBoxEventArgs : Imap4ConnectionEventArgs
	{
		private string mailBox;
		private bool success;

		public Imap4MailBoxEventArgs( Imap4CommandConnection connection, string mailBox )
			: base( connection )
		{
			this.mailBox = mailBox;
			this.success = true;
		}

		public string MailBox
		{
			get { return mailBox; }
		}

		public bool Success
		{
			set { success = value; }
			get { return success; }
		}
	}

	/// <summary>
	/// Adds the single message to act on; Imap4FileHandler reads only its Name, a full file path.
	/// </summary>
	public class Imap4MessageEventArgs : Imap4MailBoxEventArgs
	{
		private Imap4MessageItem message;

		public Imap4MessageEventArgs( 
			Imap4CommandConnection connection,
			string mailBox,
			Imap4MessageItem message ) : base( connection, mailBox )
		{
			this.message = message;
		}

		public Imap4MessageItem Message
		{
			get { return message; }
		}
	}

	/// <summary>
	/// Carries a message list that handlers fill (DoGetMessages) or read (DoUpdateMessages).
	/// </summary>
	public class Imap4MessagesEventArgs : Imap4MailBoxEventArgs
	{
		private Imap4MessageList messages;

		public Imap4MessagesEventArgs(
			Imap4CommandConnection connection,
			string mailBox,
			Imap4MessageList messages ) : base( connection, mailBox )
		{
			this.messages = messages;
		}

		public Imap4MessageList Messages
		{
			get { return messages; }
		}
	}

	/// <summary>
	/// Success starts true; DoRenameMailBox resets it before checking both names.
	/// </summary>
	public class Imap4RenameMailBoxEventArgs : Imap4ConnectionEventArgs
	{
		private string currentName,
				newName;
		private bool success;

		public Imap4RenameMailBoxEventArgs(
			Imap4CommandConnection connection,
			string currentName, string newName ) : base( connection )
		{
			this.currentName = currentName;
			this.newName = newName;
			this.success = true;
		}

		public string CurrentName
		{
			get { return currentName; }
		}

		public string NewName
		{
			get { return newName; }
		}

		public bool Success
		{
			set { success = value; }
			get { return success; }
		}
	}

	/// <summary>
	/// MessageName is the message's file path, and MessageSource is the collection the handler
	/// fills.
	/// </summary>
	public class Imap4GetMessageSourceEventArgs : Imap4MailBoxEventArgs
	{
		private string messageName;
		private DataStringCollection messageSource;

		public Imap4GetMessageSourceEventArgs(
			Imap4CommandConnection connection,
			string mailBox,
			string messageName,
			DataStringCollection messageSource ) : base( connection, mailBox )
		{
			this.messageName = messageName;
			this.messageSource = messageSource;
		}

		public string MessageName
		{
			get { return messageName; }
		}

		public DataStringCollection MessageSource
		{
			get { return messageSource; }
		}
	}

	/// <summary>
	/// Flags and Date are stored with the new message, the date as the file's last write time.
	/// </summary>
	public class Imap4AppendMessageEventArgs : Imap4MailBoxEventArgs
	{
		private MailMessageFlags flags;
		private DateTime date;
		private DataStringCollection messageSource;

		public Imap4AppendMessageEventArgs(
			Imap4CommandConnection connection,
			string mailBox, MailMessageFlags flags, DateTime date,
			DataStringCollection messageSource ) : base( connection, mailBox )
		{
			this.flags = flags;
			this.date = date;
			this.messageSource = messageSource;
		}

		public MailMessageFlags Flags
		{
			get { return flags; }
		}

		public DateTime Date
		{
			get { return date; }
		}

		public DataStringCollection MessageSource
		{
			get { return messageSource; }
		}
	}

	/// <summary>
	/// Matches and Handled start false; a handler sets them after testing Criteria against the
	/// message.
	/// </summary>
	public class Imap4SearchMessageEventArgs : Imap4ConnectionEventArgs
	{
		private string criteria;
		private Imap4MessageItem message;
		private DataStringCollection messageSource;
		private bool matches;
		private bool handled;

		public Imap4SearchMessageEventArgs(
			Imap4CommandConnection connection,
			string criteria,
			Imap4MessageItem message,
			DataStringCollection messageSource ) : base( connection )
		{
			this.criteria = criteria;
			this.message = message;
			this.messageSource = messageSource;
			this.matches = false;
			this.handled = false;
		}

		public string Criteria
		{
			get { return criteria; }
		}

		public Imap4MessageItem Message
		{
			get { return message; }
		}

		public DataStringCollection MessageSource
		{
			get { return messageSource; }
		}

		public bool Matches
		{
			set { matches = value; }
			get { return matches; }
		}

		public bool Handled
		{
			set { handled = value; }
			get { return handled; }
		}
	}

	#endregion

	#region Imap4 Mail Box Data Structures

	/// <summary>
	/// Mailbox state passed between the server and its handlers; Data is a free slot, where
	/// Imap4FileHandler keeps its file counter.
	/// </summary>
	public class Imap4MailBoxItem
	{
		private string name;
		private bool isSubscribed;
		private MailMessageFlags flags,
			changeableFlags;
		private int uIDNext;
		private string uIDValidity;
		private Imap4MailBoxAttributes attributes;
		private object data;

		/// <summary>
		/// Flags holds the six flags including Recent, and ChangeableFlags holds the same minus
		/// Recent. UIDNext starts at 0 here, and CollectMailBoxInfo sets 1 for a new mailbox.
		/// </summary>
		protected virtual void Init()
		{
			name = string.Empty;
			isSubscribed = false;
			flags = MailMessageFlags.Answered |
				MailMessageFlags.Flagged |
				MailMessageFlags.Deleted |
				MailMessageFlags.Seen |
				MailMessageFlags.Draft |
				MailMessageFlags.Recent;
			changeableFlags = MailMessageFlags.Answered |
				MailMessageFlags.Flagged |
				MailMessageFlags.Deleted |
				MailMessageFlags.Seen |
				MailMessageFlags.Draft;
			uIDNext = 0;
			uIDValidity = string.Empty;
			attributes = Imap4MailBoxAttributes.None;
		}

		public Imap4MailBoxItem()
		{
			Init();
		}

		public Imap4MailBoxItem( string name )
		{
			Init();
			this.name = name;
		}

		public string Name
		{
			set { name = value; }
			get { return name; }
		}

		public bool IsSubscribed
		{
			set { isSubscribed = value; }
			get { return isSubscribed; }
		}

		public MailMessageFlags Flags
		{
			set { flags = value; }
			get { return flags; }
		}

		public MailMessageFlags ChangeableFlags
		{
			set { changeableFlags = value; }
			get { return changeableFlags; }
		}

		public int UIDNext
		{
			set { uIDNext = value; }
			get { return uIDNext; }
		}

		public string UIDValidity
		{
			set { uIDValidity = value; }
			get { return uIDValidity; }
		}

		public Imap4MailBoxAttributes Attributes
		{
			set { attributes = value; }
			get { return attributes; }
		}

		public object Data
		{
			set { data = value; }
			get { return data; }
		}
	}

	/// <summary>
	/// Typed wrapper: Add goes through List so that CollectionBase's insert checks run, and the
	/// indexer is read-only.
	/// </summary>
	public class Imap4MailBoxList : System.Collections.CollectionBase
	{
		public void Add( Imap4MailBoxItem item )
		{
			List.Add( item );
		}

		public Imap4MailBoxItem this[int index]
		{
			get { return ( Imap4MailBoxItem )InnerList[index]; }
		}
	}

	#endregion

	#region Imap4 Message Data Structures

	/// <summary>
	/// A UID of -1 marks a message with no UID yet, which DoUpdateMessages tests before keeping a
	/// stored one. ID is not set by any constructor, so it starts at 0, and Date defaults to the
	/// time of creation.
	/// </summary>
	public class Imap4MessageItem
	{
		private string name;
		private int uid,
			id;
		private MailMessageFlags flags;
		private DateTime date;

		public Imap4MessageItem()
		{
			this.name = string.Empty;
			this.uid = -1;
			this.flags = MailMessageFlags.None;
			this.date = DateTime.Now;
		}

		public Imap4MessageItem( string name )
		{
			this.name = name;
			this.uid = -1;
			this.flags = MailMessageFlags.None;
			this.date = DateTime.Now;
		}

		public Imap4MessageItem( string name, int uid, MailMessageFlags flags )
		{
			this.name = name;
			this.uid = uid;
			this.flags = flags;
			this.date = DateTime.Now;
		}

		public Imap4MessageItem( string name, int uid,
			MailMessageFlags flags, DateTime date )
		{
			this.name = name;
			this.uid = uid;
			this.flags = flags;
			this.date = date;
		}

		public string Name
		{
			set { name = value; }
			get { return name; }
		}

		public int UID
		{
			set { uid = value; }
			get { return uid; }
		}

		public int ID
		{
			set { id = value; }
			get { return id; }
		}

		public MailMessageFlags Flags
		{
			set { flags = value; }
			get { return flags; }
		}

		public DateTime Date
		{
			set { date = value; }
			get { return date; }
		}
	}

	#endregion
}
