using System;
using System.ComponentModel;

namespace Expand.Net
{
	///<summary>Implements base tools for creating mail client and server components</summary>
	public abstract class CustomMail : TcpCommandClient
	{
		private bool useSasl;
		private bool saslOnly;
		private MailMessage mailMessage;

		///<summary>The parameterless constructor</summary>
		protected CustomMail() : base()
		{
			// Both flags start off, so a new client logs in without secure password authentication
			// until told otherwise.
			useSasl = false;
			saslOnly = false;
			mailMessage = null;
		}
        
		///<summary>Indicates whether a secure password authentication should be used during client validation</summary>
		[DefaultValue(false)]
		public bool UseSasl
		{
			get { return useSasl; }
			set
			{
				// Raises Changed only on a real change, so setting the same value again fires no
				// event.
				if (useSasl != value)
				{
					useSasl = value;
					OnChanged(new PropertyChangedEventArgs("UseSasl"));
				}
			}
		}
		
		///<summary>Indicates only a secure encryption method should be involved to client validation process</summary>
		[DefaultValue(false)]
		public bool SaslOnly
		{
			get { return saslOnly; }
			set
			{
				if (saslOnly != value)
				{
					saslOnly = value;
					OnChanged(new PropertyChangedEventArgs("SaslOnly"));
				}
			}
		}
		
		///<summary>The e-mail message object that holds all e-mail content and attachments</summary>
		[DefaultValue(null)]
		public MailMessage MailMessage
		{
			get { return mailMessage; }
			set
			{
				// Compares by reference, so assigning a different but equal message still counts
				// as a change and raises Changed.
				if (! Object.ReferenceEquals(mailMessage, value))
				{
					mailMessage = value;
					OnChanged(new PropertyChangedEventArgs("MailMessage"));
				}
			}
		}
	}
}
