/*
 * Holds one parsed entry of an FTP directory listing, and turns raw listing lines into such
 * entries through a static, ordered registry of format parsers. The static constructor fills the
 * registry with the MS-DOS, Unix and AS/400 parsers, in that order. Parse resets every field, then
 * hands the line to the first registered parser whose Check accepts it, and that parser writes its
 * results back through the public setters. Build works the other way: it picks a parser by listing
 * style and lets it render the stored fields as one listing line.
 */
using System;

namespace Expand.Net
{
	/// <include file='Docs/FtpFileInfo.xml' path='docs/class[@name="FtpFileInfo"]/*' />
	public class FtpFileInfo
	{
		#region Fields

		/// <summary>
		/// Shared by every instance. Order matters because GetParser returns the first parser that
		/// accepts a line, so parsers added through RegisterParser are tried only after the three
		/// built-in ones have refused.
		/// </summary>
		private static System.Collections.ArrayList registeredParsers;

		private string fileName       = String.Empty;
		private DateTime modifiedDate = DateTime.MinValue;
		private bool isReadOnly       = false;
		private bool isDirectory      = false;
		private long size             = 0;
		private bool isLink           = false;
		private FtpFilePermissions owner = FtpFilePermissions.None;
		private FtpFilePermissions other = FtpFilePermissions.None;
		private FtpFilePermissions group = FtpFilePermissions.None;

		#endregion

		#region Init

		static FtpFileInfo()
		{
			lock (typeof(FtpFileInfo))
			{
				registeredParsers = new System.Collections.ArrayList();
				// The list must be assigned before this call, because RegisterParser adds through
				// RegisteredParsers, which reads this field.
				RegisterParsers();
			}
		}

		private static void RegisterParsers()
		{
			RegisterParser(new MsDosFileInfoParser());
			RegisterParser(new UnixFileInfoParser());
			RegisterParser(new As400FileInfoParser());
		}
		#endregion

		#region Private methods

		/// <summary>
		/// Restores the same defaults as the field initializers, so a line that no parser
		/// recognises leaves an empty entry rather than values from an earlier Parse.
		/// </summary>
		private void Clear()
		{
			fileName    = String.Empty;
			isDirectory = false;
			isLink      = false;
			isReadOnly  = false;
			size        = 0L;
			modifiedDate= DateTime.MinValue;
			owner       = FtpFilePermissions.None;
			other       = FtpFilePermissions.None;
			group       = FtpFilePermissions.None;
		}

		private FtpFileInfoParser GetParser(string source)
		{
			// An empty line, or one that no parser's Check accepts, gives null. Check itself may
			// run a full trial parse.
			if (StringUtils.IsEmpty(source))
				return null;
			foreach(FtpFileInfoParser parser in FtpFileInfo.RegisteredParsers)
				if ( parser.Check( source))
					return parser;
			return null;
		}
		#endregion

		#region Public methods

		/// <include file='Docs/FtpFileInfo.xml' path='docs/method[@name="RegisterParser(FtpFileInfoParser)"]/*' />
		public static void RegisterParser(FtpFileInfoParser parser)
		{
			RegisteredParsers.Add( parser);
		}

		/// <include file='Docs/FtpFileInfo.xml' path='docs/method[@name="Clear()"]/*' />
		public FtpFileInfo()
		{
			Clear();
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/method[@name="Parse(String)"]/*' />
		public virtual void Parse(string src)
		{
			// Clearing first matters because parsers set only some fields; for example, the MS-DOS
			// parser never touches the permissions, and it leaves Size alone for directories.
			Clear();
			FtpFileInfoParser parser = GetParser(src);
			if (parser != null)
				parser.Parse(this, src);
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/method[@name="Build(DirListingStyle)"]/*' />
		public virtual string Build(DirListingStyle style)
		{
			// A new parser instance is made for each call. Any other style falls back to the bare
			// file name, so the AS/400 parser, whose Build throws, is never reached from here.
			switch (style)
			{
				case DirListingStyle.MsDos :
					return ( new MsDosFileInfoParser().Build(this));

				case DirListingStyle.Unix :
					return ( new UnixFileInfoParser().Build(this));

				default  :
					return FileName;
			}
		}
		#endregion

		#region Public properties
		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="FileName"]/*' />
		public string FileName
		{
			get { return fileName; }
			set { fileName = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="IsDirectory"]/*' />
		public bool IsDirectory
		{
			get { return isDirectory; }
			set { isDirectory = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="IsLink"]/*' />
		public bool IsLink
		{
			get { return isLink; }
			set { isLink = value; }
		}
		

		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="IsReadOnly"]/*' />
		public bool IsReadOnly
		{
			get { return isReadOnly; }
			set { isReadOnly = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="Size"]/*' />
		public long Size
		{
			get { return size; }
			set { size = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="ModifiedDate"]/*' />
		public DateTime ModifiedDate
		{
			get { return modifiedDate; }
			set { modifiedDate = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="RegisteredParsers"]/*' />
		public static System.Collections.ArrayList RegisteredParsers
		{
			get { return registeredParsers; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="Owner"]/*' />
		public FtpFilePermissions Owner
		{
			get { return owner; }
			set { owner = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="Group"]/*' />
		public FtpFilePermissions Group
		{
			get { return group; }
			set { group = value; }
		}


		/// <include file='Docs/FtpFileInfo.xml' path='docs/property[@name="Other"]/*' />
		public FtpFilePermissions Other
		{
			get { return other; }
			set { other = value; }
		}


		#endregion
	}
}
