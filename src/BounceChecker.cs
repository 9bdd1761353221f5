/*
 * Sends validation messages to e-mail addresses over SMTP and later scans mailbox messages,
 * fetched over POP3 or passed in directly, for bounces that mention those addresses. A message
 * counts as a bounce for an address when a line within the top-line limit contains it. The reason
 * then comes from case-insensitive substring matches against three signature lists, checked in a
 * fixed order. Results accumulate in BouncedEmails until Clear is called, and matching messages
 * can be deleted according to DeleteMessages. Events let a handler supply the outgoing message,
 * decide a signature or bounce check itself, and observe each check or send; Abort stops the
 * current Send or mailbox loop.
 */
using System;
using System.Drawing;
using System.ComponentModel;

namespace Expand.Net
{
	[ToolboxBitmap(typeof(BounceChecker),"BounceChecker.bmp")]
	public class BounceChecker : Component
	{
		/// <summary>
		/// Keys into the component's Events list; each event's add/remove accessors and its On
		/// method share one key.
		/// </summary>
		private static readonly object getValidationMessage = new object();
		private static readonly object checkingSignature = new object();
		private static readonly object checkingBounced = new object();
		private static readonly object messageChecked = new object();
		private static readonly object validationSent = new object();

		public const string DefaultValidationSubject = "[No Subject]";
		public const string DefaultValidationBody = "This is an attempt to verify your email address.";
		public const string DefaultValidationHeader = "X-BounceCheck";

		/// <summary>
		/// Accumulates addresses by reason across calls; only Clear empties it.
		/// </summary>
		private BounceCheckResults bouncedEmails;
		private BounceCheckSignatures signatures;
		private bool checkSignatures;
		private BounceDeleteFlags deleteMessages;
		/// <summary>
		/// Set by Abort and reset at the start of each Send and mailbox CheckBounced run, so an
		/// Abort made before a run starts has no effect.
		/// </summary>
		private bool aborted;
		/// <summary>
		/// POP3 index of the message being checked; set only by the mailbox loop and reported in
		/// MessageChecked.
		/// </summary>
		private int currentMessage;
		/// <summary>
		/// Maximum number of message lines searched; values below 1 mean no limit.
		/// </summary>
		private int checkTopLines;

		/// <summary>
		/// Builds a message into the caller's collection, replacing anything already in it.
		/// </summary>
		private void GenValidationMessage(string emailToValidate, string emailFrom,
			 string subject, string body, DataStringCollection message)
		{
			message.Clear();
			HeaderFieldList.AddHeaderField(message,"From", emailFrom);
			HeaderFieldList.AddHeaderField(message,"To",emailToValidate);
			HeaderFieldList.AddHeaderField(message,"Subject",subject);
			// The extra header repeats the address, so a returned copy that includes the original
			// headers has a line CheckMessage can find.
			HeaderFieldList.AddHeaderField(message,DefaultValidationHeader,	emailToValidate);
			// The empty line ends the header block; the body follows it.
			message.Add(string.Empty);
			message.AddTextStr(body,false);
		}

		/// <summary>
		/// Fills the three signature lists used by CheckMessage; the constructor calls it, so an
		/// override replaces the defaults. Each entry is matched as a case-insensitive substring of
		/// a line, so a short entry such as "User unknown" matches any line containing it.
		/// </summary>
		protected virtual void InitSignatures()
		{
			Signatures.TemporaryFailed = new string[] {
				"attempts to connect to the recipients mail server",
				"SERVICE NOT AVAILABLE",
				"451 Resources temporarily not available",
				"421 Too many",
				"Temporary error",
				"552 Quota violation",
				"disk quota exceeded",
				"non-fatal error"
			};

			Signatures.Blocked = new string[] {
				"Access from ip address",
				"IP address is administratively disabled",
				"421 Message temporarily deferred",
				"550 relaying denied",
				"554 5.7.1 Rejected",
				"553 user doesn't accept mail from you",
				"You are required to register",
				"content rejected"
			};

			Signatures.Failed = new string[] {
				"Mailbox is inactive",
				"550 message to verify they are valid",
				"recipient rejected",
				"User unknown",
				"mailbox unavailable",
				"unknown user account",
				"recipient never logged onto their free AIM",
				"550 5.1.1 unknown or illegal alias",
				"550 No such user",
				"550 Invalid recipient",
				"550 username",
				"No such user",
				"550 That e-mail address does not exist",
				"550 Recipient Rejected: Account Inactive",
				"account has been disabled",
				"bad destination mailbox address",
				"no mailbox here by that name",
				"permanent error",
				"permanent fatal errors",
				"mail receiving disabled",
				"address was not found"
			};
		}

		/// <summary>
		/// Returns whether any signature occurs in the first CheckTopLines lines of the message. A
		/// CheckingSignature handler that sets Handled decides the result alone; a null or empty
		/// list finds nothing.
		/// </summary>
		protected virtual bool CheckSignature(string[] signatures, DataStringCollection message) 
		{
			CheckingSignatureEventArgs e = new CheckingSignatureEventArgs(signatures,message);
			OnCheckingSignature(e);
			if (e.Handled)
			{
				return e.IsFound;
			}
			
			if ((signatures == null)||(signatures.Length == 0))
			{
				return false;
			}

			// Example: with CheckTopLines 50 the counter reaches 0 after the 50th line and the
			// loop stops; 0 or a negative value means every line is searched.
			int lines = CheckTopLines;
			if (lines < 1)
			{
				lines = int.MaxValue;
			}
			// The search starts at the first line each time, not at the line where CheckMessage
			// found the address.
			foreach (string line in message)
			{
				foreach (string signature in signatures)
				{
					if (line.IndexOf(signature,0,StringComparison.InvariantCultureIgnoreCase) > -1)
					{
						return true;
					}
				}
				lines--;
				if (lines < 1)
				{
					break;
				}
			}
			return false;
		}

		/// <summary>
		/// Classifies one message for one address. The result is None if the address is not in the
		/// searched lines; otherwise it is the first signature list that matches, or Unknown when
		/// none matches or CheckSignatures is false. A CheckingBounced handler that sets Handled
		/// supplies the reason instead.
		/// </summary>
		protected virtual BounceReason CheckMessage(string emailToValidate, DataStringCollection message) 
		{
			CheckingBouncedEventArgs e = new CheckingBouncedEventArgs(emailToValidate,message);
			OnCheckingBounced(e);
			if (e.Handled)
			{
				return e.BounceReason;
			}
			
			int lines = CheckTopLines;
			if (lines < 1)
			{
				lines = int.MaxValue;
			}
		
			foreach (string line in message)
			{
				if (line.IndexOf(emailToValidate,0,StringComparison.InvariantCultureIgnoreCase) > -1)
				{
					// Order decides overlaps: a message matching both the temporary and the failed
					// lists is reported as TemporaryFailed.
					if (CheckSignatures&&CheckSignature(Signatures.TemporaryFailed,message))
					{
						return BounceReason.TemporaryFailed;
					} 
					else if (CheckSignatures&&CheckSignature(Signatures.Blocked,message))
					{
						return BounceReason.Blocked;
					} 
					else if (CheckSignatures&&CheckSignature(Signatures.Failed,message))
					{
						return BounceReason.Failed;
					} 
					else 
					{
						return BounceReason.Unknown;
					}

				}
				lines--;
				if (lines < 1)
				{
					break;
				}
			}
			return BounceReason.None;		
		}

		/// <summary>
		/// Each On method looks up the delegate under its key and invokes it only when a handler is
		/// attached; derived classes can override these to act before or instead of raising the
		/// event.
		/// </summary>
		protected virtual void OnGetValidationMessage(ValidationMessageEventArgs e)
		{
			ValidationMessageEventHandler handler = (ValidationMessageEventHandler)(Events[getValidationMessage]);
			if (handler != null) handler(this,e);
		}

		protected virtual void OnCheckingSignature(CheckingSignatureEventArgs e)
		{
			CheckingSignatureEventHandler handler = (CheckingSignatureEventHandler)(Events[checkingSignature]);
			if (handler != null) handler(this,e);
		}

		protected virtual void OnCheckingBounced(CheckingBouncedEventArgs e)
		{
			CheckingBouncedEventHandler handler = (CheckingBouncedEventHandler)(Events[checkingBounced]);
			if (handler != null) handler(this,e);
		}

		protected virtual void OnMessageChecked(MessageCheckedEventArgs e)
		{
			MessageCheckedEventHandler handler = (MessageCheckedEventHandler)(Events[messageChecked]);
			if (handler != null) handler(this,e);
		}

		protected virtual void OnValidationSent(ValidationSentEventArgs e)
		{
			ValidationSentEventHandler handler = (ValidationSentEventHandler)(Events[validationSent]);
			if (handler != null) handler(this,e);
		}

		public event ValidationMessageEventHandler GetValidationMessage
		{
			add{Events.AddHandler(getValidationMessage,value);}
			remove{Events.RemoveHandler(getValidationMessage,value);}
		}

		public event CheckingSignatureEventHandler CheckingSignature
		{
			add{Events.AddHandler(checkingSignature,value);}
			remove{Events.RemoveHandler(checkingSignature,value);}
		}

		public event CheckingBouncedEventHandler CheckingBounced
		{
			add{Events.AddHandler(checkingBounced,value);}
			remove{Events.RemoveHandler(checkingBounced,value);}
		}

		public event MessageCheckedEventHandler MessageChecked
		{
			add{Events.AddHandler(messageChecked,value);}
			remove{Events.RemoveHandler(messageChecked,value);}
		}
		
		public event ValidationSentEventHandler ValidationSent
		{
			add{Events.AddHandler(validationSent,value);}
			remove{Events.RemoveHandler(validationSent,value);}
		}

		/// <summary>
		/// Sets defaults matching the DefaultValue attributes, then loads the built-in signatures
		/// and resets the results.
		/// </summary>
		public BounceChecker()
		{
			this.bouncedEmails = new BounceCheckResults();
			this.signatures = new BounceCheckSignatures();
			this.checkSignatures = true;
			this.checkTopLines = 50;
			this.deleteMessages = BounceDeleteFlags.None;
			InitSignatures();
			Clear();
		}
		
		/// <summary>
		/// Checks one message against every address, filing each bounced address under its reason
		/// and in All. The returned value is the reason of the last address that bounced: for
		/// addresses a (Failed) then b (Blocked) the result is Blocked. An address listed twice is
		/// filed twice. MessageChecked is raised once per call with the current message index.
		/// </summary>
		public BounceReason CheckBounced(string[] emailsToValidate, DataStringCollection message)
		{
			BounceReason result = BounceReason.None;
			foreach (string email in emailsToValidate)
			{
				BounceReason reason = CheckMessage(email,message);
				switch (reason)
				{
					case BounceReason.None :
						// do nothing
						break;
					case BounceReason.TemporaryFailed :
						BouncedEmails.TemporaryFailed.Add(email);
						break;
					case BounceReason.Blocked :
						BouncedEmails.Blocked.Add(email);
						break;
					case BounceReason.Failed :
						BouncedEmails.Failed.Add(email);
						break;
					case BounceReason.Unknown :
						BouncedEmails.UnknownReason.Add(email);
						break;
				}
				if (reason != BounceReason.None)
				{
					result = reason;
					BouncedEmails.All.Add(email);
				}
			}
			OnMessageChecked(new MessageCheckedEventArgs(message,result,currentMessage));
			return result;
		}

		/// <summary>
		/// Opens a temporary POP3 session with these credentials and disposes it after the scan.
		/// </summary>
		public bool CheckBounced(string[] emailsToValidate, string popServer, 
			string userName, string password) 
		{
			using (Pop3 pop = new Pop3())
			{
				pop.Server = popServer;
				pop.UserName = userName;
				pop.Password = password;
				return CheckBounced(emailsToValidate,pop);
			}
		}


		/// <summary>
		/// POP3 messages are numbered from 1, so this scans the whole mailbox.
		/// </summary>
		public bool CheckBounced(string[] emailsToValidate, Pop3 pop) 
		{
			return CheckBounced(emailsToValidate,pop,1);
		}

		/// <summary>
		/// Scans messages from startFromMessage through the count read once the session is open,
		/// retrieving, classifying and optionally deleting each. Returns false when any scanned
		/// message bounced for any address; otherwise it returns true, including when no messages
		/// are scanned.
		/// </summary>
		public bool CheckBounced(string[] emailsToValidate, Pop3 pop, int startFromMessage)
		{
			aborted = false;
			bool result = true;
			// Remembers whether the caller already had the session open, so the finally block
			// closes only a session opened here.
			bool active = pop.Active;
			pop.Open();
			try
			{
				int countMessages = pop.MessageCount;
				for (int msgIndex = startFromMessage; msgIndex <= countMessages; msgIndex++)
				{
					if (aborted)
					{
						break;
					}
					currentMessage = msgIndex;
					pop.Retrieve(msgIndex);
					BounceReason currentResult = CheckBounced(emailsToValidate,pop.Response);
					// Checked again after classification so that an Abort raised from a
					// MessageChecked handler stops the loop before the message is deleted.
					if (aborted)
					{
						break;
					}
					// DeleteMessages is a flag set; each branch deletes only when the bit for the
					// message's reason is set, and a None result never deletes.
					if (BounceReason.TemporaryFailed == currentResult &&
						(0 < (DeleteMessages & BounceDeleteFlags.TemporaryFailed)))
					{
						pop.Delete(msgIndex);
					} 
					else if (BounceReason.Blocked == currentResult &&
						(0 < (DeleteMessages & BounceDeleteFlags.Blocked)))
					{
						pop.Delete(msgIndex);
					} 
					else if (BounceReason.Failed == currentResult &&
						(0 < (DeleteMessages & BounceDeleteFlags.Failed)))
					{
						pop.Delete(msgIndex);
					} 
					else if (BounceReason.Unknown == currentResult &&
						(0 < (DeleteMessages & BounceDeleteFlags.Unknown)))
					{
						pop.Delete(msgIndex);
					}
					if (currentResult != BounceReason.None)
					{
						result = false;
					}
				}
			} 
			finally
			{
				if (!active)
				{
					pop.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Sends through a new SmtpRelay with its default settings and disposes it afterwards.
		/// </summary>
		public void Send(string[] emailsToValidate, string emailFrom)
		{
			using (SmtpRelay smtp = new SmtpRelay())
			{
				Send(emailsToValidate,emailFrom,smtp);
			}
		}

		/// <summary>
		/// For each address, a GetValidationMessage handler may fill args.Message itself. If it
		/// leaves the message empty, a default is built from args, whose sender, subject and body
		/// the handler may also have changed. ValidationSent follows each send; an exception from
		/// smtp.Send ends the loop before any later address.
		/// </summary>
		public void Send(string[] emailsToValidate, string emailFrom, Smtp smtp)
		{
			aborted = false;
			foreach (string emailToValidate in emailsToValidate)
			{
				if (aborted)
				{
					break;
				}
				ValidationMessageEventArgs args = new ValidationMessageEventArgs(emailToValidate,
					emailFrom, DefaultValidationSubject, DefaultValidationBody);
				OnGetValidationMessage(args);
				if (args.Message.Count == 0)
				{
					GenValidationMessage(emailToValidate,args.EmailFrom,args.Subject,args.Body,args.Message);
				}
				smtp.Send(args.Message);
				OnValidationSent(new ValidationSentEventArgs(emailToValidate));						
			}			
		}

		/// <summary>
		/// Only sets a flag; the running loop stops at its next check, after the current message or
		/// send.
		/// </summary>
		public void Abort()
		{
			aborted = true;
		}
		
		/// <summary>
		/// Results otherwise accumulate across runs; call this before a new scan to start fresh.
		/// </summary>
		public void Clear()
		{
			currentMessage = 0;
			BouncedEmails.Clear();			
		}

		/// <summary>
		/// Only a getter is exposed; the designer serializes the lists' contents rather than
		/// replacing the object.
		/// </summary>
		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
		]
		public BounceCheckSignatures Signatures
		{
			get{return signatures;}
		}

		[DefaultValue(true)]
		public bool CheckSignatures
		{
			get{return checkSignatures;}
			set{checkSignatures = value;}		
		}

		[DefaultValue(BounceDeleteFlags.None)]
		public BounceDeleteFlags DeleteMessages
		{
			get{return deleteMessages;}
			set{deleteMessages = value;}			
		}

		[DefaultValue(50)]
		public int CheckTopLines
		{
			get{return checkTopLines;}		
			set{checkTopLines = value;}
		}


		/// <summary>
		/// Hidden from the designer because it holds run-time results.
		/// </summary>
		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false)
		]
		public BounceCheckResults BouncedEmails
		{
			get{return bouncedEmails;}
		}

		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false)
		]
		public int CurrentMessage
		{
			get{return currentMessage;}
		}


	}
}
