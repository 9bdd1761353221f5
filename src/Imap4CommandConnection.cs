namespace Expand.Net
{
	using System;
	using Expand.Net.Sspi;

	internal class AppendMessageInfo 
	{
		public string MailBox = string.Empty;
		public MailMessageFlags Flags = MailMessageFlags.None;
		public DateTime Date = DateTime.Now;
	}

	/// <summary>
	/// Implements a specialized command connection object for the IMAP4 
	/// protocol handler.
	/// </summary>
	public class Imap4CommandConnection : CommandConnection 
	{
		/// <summary>
		/// Session state is reset to NonAuthenticated by InitParams, which runs on construction.
		/// </summary>
		internal Imap4ConnectionState connectionState;
		internal string userName;
		internal string cramMD5Key;
		internal NtAuthServerSspi ntlmAuth;
		internal string currentMailBox;
		internal bool readOnlyAccess;
		internal AppendMessageInfo appendInfo;

		/// <summary>
		/// Disposes any previous NTLM context before replacing it, so only one is held at a time.
		/// Passing null releases the current one.
		/// </summary>
		internal void AssignNtlm(NtAuthServerSspi ntlmAuth)
		{
			if (this.ntlmAuth != null)
			{
				this.ntlmAuth.Dispose();
			}
			this.ntlmAuth = ntlmAuth;
		}

		/// <summary>
		/// Clears the login, the selected mailbox and the read-only mode. The NTLM context and the
		/// append info are left untouched.
		/// </summary>
		internal void InitParams()
		{
			userName = string.Empty;
			cramMD5Key = string.Empty;
			connectionState = Imap4ConnectionState.NonAuthenticated;
			currentMailBox = string.Empty;
			readOnlyAccess = false;
		}

		/// <summary>
		/// Releases managed and unmanaged resources used by the 
		/// <see cref="Imap4CommandConnection"/> object.
		/// </summary>
		protected override void Dispose(bool disposing) 
		{
	        if (disposing) 
			{
        		// Releases the NTLM context only when called from Dispose, not from a finalizer.
        		this.AssignNtlm(null);
	        }
			base.Dispose (disposing);
		}

		/// <summary>
		/// Initializes a new instance of the <b>Imap4CommandConnection</b> class.
		/// </summary>
		public Imap4CommandConnection()
		{
			appendInfo = new AppendMessageInfo();
			InitParams();
		}

		/// <summary>
		/// Specifies the current connection state of the IMAP protocol.
		/// </summary>
		public Imap4ConnectionState ConnectionState
		{
			get
			{
				return connectionState;
			}
		}

		/// <summary>
		/// Specifies the user name.
		/// </summary>
		public string UserName
		{
			get
			{
				return userName;
			}
		}

		/// <summary>
		/// Specifies the currently selected mail box.
		/// </summary>
		public string CurrentMailBox
		{
			get
			{
				return currentMailBox;
			}
		}

		/// <summary>
		/// Specifies the access type of the currently selected mail box. 
		/// <b>True</b> means that the current mail box is selected as read only.
		/// </summary>
		public bool ReadOnlyAccess
		{
			get
			{
				return readOnlyAccess;
			}
		}
	}
}
