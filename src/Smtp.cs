/*
 * Implements an SMTP client. CustomSmtp runs the protocol dialog: it waits for the 220 greeting,
 * sends EHLO or HELO (repeating it after an explicit STARTTLS), authenticates after EHLO, and then
 * sends messages as MAIL FROM, one RCPT TO per recipient, and DATA. Smtp holds a default sender,
 * recipient list and raw data. Its Send overloads gather the sender and recipients and serialize
 * the message before handing off to SendMessage, which inserts X-Mailer and Message-ID headers and
 * strips Bcc. SmtpError adds the codes for an empty recipient list and empty data.
 */
using System;
using System.ComponentModel;
using System.Collections;

namespace Expand.Net
{
	/// <include file="Docs/SmtpError.xml" path='docs/member[@name="SmtpError"]/*' />
	[Serializable]
	public class SmtpError : MailClientError
	{
		/// <include file="Docs/SmtpError.xml" path='docs/member[@name="DataListInvalid"]/*' />
		public const string DataListInvalid = "The data list is empty";
		/// <include file="Docs/SmtpError.xml" path='docs/member[@name="RcptListInvalid"]/*' />
		public const string RcptListInvalid = "The recipient list is empty";
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpError.xml" path='docs/member[@name="DataListInvalidCode"]/*' />
		public const int DataListInvalidCode = -200;
		/// <include file="Docs/SmtpError.xml" path='docs/member[@name="RcptListInvalidCode"]/*' />
		public const int RcptListInvalidCode = -201;
		//---------------------------------------------------------------------
		
		/// <include file="Docs/SmtpError.xml" path='docs/member[@name="Constructor"]/*' />
		public SmtpError(string message, int errorCode) : 
			base(message, errorCode)
		{
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SmtpError.xml" path='docs/member[@name="Constructor1"]/*' />
		public SmtpError(
			string message, int errorCode, 
			Exception exception) : 
			base(message, errorCode, exception)
		{
		}
	}
	
	/// Base object for SMTP client
	/// Used for inherit 
	/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="CustomSmtp"]/*' />
	public abstract class CustomSmtp : CustomMail
	{
		/// <summary>
		/// Each reply line with '-' or ' ' at index 3 contributes its text from index 4. For
		/// example, "250-PIPELINING" gives "PIPELINING" and "250 AUTH LOGIN PLAIN" gives "AUTH
		/// LOGIN PLAIN". The array is replaced on every EHLO.
		/// </summary>
		private void GetExtensions()
		{
			StringCollectionEx tmpExtensions = new StringCollectionEx();
			foreach (string sLine in Response)
				if ((sLine.IndexOf('-') == 3) || (sLine.IndexOf(' ') == 3))
					tmpExtensions.Add(sLine.Substring(4));
			this.extensions = tmpExtensions.ToArray();
		}
		//---------------------------------------------------------------------
		private void GetAuthExtensions()
		{
			// Extensions that start with "AUTH" and are longer than 5 characters yield the words
			// after index 5. "AUTH LOGIN PLAIN" gives LOGIN and PLAIN, and "AUTH=LOGIN" gives
			// LOGIN.
			StringCollectionEx tmpAuthMethods = new StringCollectionEx();
			foreach (string authExtension in this.extensions)
				if ((authExtension.IndexOf("AUTH") == 0) && (authExtension.Length > 5))
					GetAuthMethods(tmpAuthMethods, authExtension.Substring(5));
			this.authMethods = tmpAuthMethods.ToArray();
		}
		//---------------------------------------------------------------------
		private void GetAuthMethods(StringCollectionEx authMethodList, string authExtension)
		{
			// Words already collected are skipped, so methods advertised on several AUTH lines
			// appear once.
			foreach (string authMethod in StringUtils.ExtractWords(authExtension, new char[] {' '}))
				if (authMethodList.IndexOf(authMethod) < 0)
					authMethodList.Add(authMethod);
		}
		//---------------------------------------------------------------------
		private void HELO(int[] okResponses)
		{
			// The reply to HELO lists no extensions, so both arrays are reset. Otherwise
			// Extensions and AuthMethods would report values from an earlier EHLO.
			this.extensions = null;
			this.authMethods = null;
			SendCommandSync("HELO {0}", okResponses, new object[] { GetLocalHostName() });
		}		
		//---------------------------------------------------------------------
		private void EHLO(int[] okResponses)
		{
			// Response holds the EHLO reply lines, which must be parsed before the next command
			// replaces them.
			SendCommandSync("EHLO {0}", okResponses, new object[] { GetLocalHostName() });
			GetExtensions();
			GetAuthExtensions();
		}				
		//---------------------------------------------------------------------
		private void AUTH()
		{
			// With neither UserName nor Password set, no authentication is attempted.
			if (StringUtils.IsEmpty(UserName) && StringUtils.IsEmpty(Password))
				return;
			// The check matches "AUTH" anywhere in the joined extension text. A server without it
			// is an error only when both UseSasl and SaslOnly are set; otherwise the session
			// continues unauthenticated.
			if ((Extensions == null) ||	(StringUtils.GetStringsAsString(Extensions).IndexOf("AUTH") < 0))
			{
				if (UseSasl && SaslOnly)
					throw new SmtpError(SmtpError.AuthMethodInvalid, SmtpError.AuthMethodInvalidCode);
				return;
			}
			if (UseSasl)
			{
				StringCollectionEx authMethods = new StringCollectionEx();
				if (AuthMethods != null)
					authMethods.AddRange(AuthMethods);
				// The preference order is NTLM, then CRAM-MD5. If neither is offered, SaslOnly
				// raises an error and anything else falls back to LOGIN. With UseSasl off, LOGIN
				// is always used.
				if (authMethods.Contains("NTLM", true))
					NtlmAuthenticate();
				else
					if (authMethods.Contains("CRAM-MD5", true))
					CramMD5Authenticate();
				else
					if (SaslOnly)
					throw new SmtpError(SmtpError.AuthMethodInvalid, SmtpError.AuthMethodInvalidCode);
				else
					LoginAuthenticate();
			}
			else
				LoginAuthenticate();
		}
		//---------------------------------------------------------------------
		private void CramMD5Authenticate()
		{
			SendCommandSync("AUTH {0}", new int[] { 334 }, new object[] { "CRAM-MD5" });
			// The reply "334 <base64 challenge>" loses its first four characters. The rest is
			// decoded to the challenge that is keyed with the password.
			string encodedChallenge = Response.ToString().Trim().Substring(4);
			string challenge = Encoder.Decode(encodedChallenge, EncodeMethod.Base64);
			// The answer is the user name, a space and the HMAC-MD5 of the challenge, sent as one
			// base64 line that must get 235.
			string newResponse = String.Format("{0} {1}", UserName, CryptHash.HMAC_MD5(challenge, Password));
			SendCommandSync(Encoder.EncodeToString(newResponse, EncodeMethod.Base64), new int[] { 235 });
		}
		//---------------------------------------------------------------------
		private void LoginAuthenticate()
		{
			// The user name and password go as separate base64 lines. The server must answer 334
			// after the name and 235 after the password.
			SendCommandSync("AUTH {0}", new int[] { 334 }, new object[] { "LOGIN" });
			SendCommandSync(Encoder.EncodeToString(UserName, EncodeMethod.Base64), new int[] { 334 });
			SendCommandSync(Encoder.EncodeToString(Password, EncodeMethod.Base64), new int[] { 235 });
		}					
		//---------------------------------------------------------------------
		private void NtlmAuthenticate()
		{
			// The exchange loops: GenChallenge writes the next NTLM token into the stream, the
			// token is sent base64 encoded, and the server's 334 reply is decoded back into the
			// stream as input for the next round.
			SendCommandSync("AUTH NTLM", new int[] { 334 });
			using (Sspi.NtAuthClientSspi client = new Sspi.NtAuthClientSspi())

			using (Encoder encoder = new Encoder())
			{
				encoder.SuppressCrlf = true;
				encoder.EncodeMethod = EncodeMethod.Base64;
				using (System.IO.Stream stream = new System.IO.MemoryStream())
				{
					while (true)
					{
						bool authenticated;
						
						// Without a UserName, GenChallenge is called with no explicit identity.
						// Otherwise the user name and password are passed in.
						if (StringUtils.IsEmpty(UserName))
							authenticated = client.GenChallenge("NTLM", stream, Server);
						else
						{
							Sspi.AuthIdentity id = new Sspi.AuthIdentity(UserName, Password);
							authenticated = client.GenChallenge("NTLM", stream, Server, id);
						}
						
						// Completion ends the loop before anything more is sent. Any token left in
						// the stream is handled after the loop.
						if (authenticated)
							break;

						// The stream is rewound so the whole token written by GenChallenge is
						// encoded.
						stream.Position = 0;
						string data = encoder.Encode(stream);
						SendCommandSync(data, new int[] { 334 });

						// The reply's leading "334 " is removed. The stream is emptied before
						// decoding, so no bytes of the longer outgoing token linger after the
						// shorter incoming one.
						data = Response.ToString();
						data = data.Substring("334 ".Length);
						stream.SetLength(0);
						encoder.Decode(data, stream);
						stream.Position = 0;
					}

					// Bytes left in the stream when GenChallenge reports completion form the final
					// message, which must get 235.
					if (stream.Length > 0)
					{
						stream.Position = 0;
						string data = encoder.Encode(stream);
						SendCommandSync(data, new int[] { 235 });
					}
				}
			}
		}
		//---------------------------------------------------------------------
		private void RemoveBcc(DataStringCollection data)
		{
			// The Bcc header line is removed from the data itself. Blind recipients still receive
			// RCPT TO, because Send collects BccList before SendMessage calls this.
			HeaderFieldList fields = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(0, data, fields);
			HeaderFieldList.RemoveHeaderField(data, fields, "bcc");
		}
		//---------------------------------------------------------------------
		private string GetLocalHostName()
		{
			// HostName wins when set; otherwise the machine's DNS host name is used. The result
			// goes into HELO, EHLO and generated Message-IDs.
			if (!StringUtils.IsEmpty(HostName))
				return HostName;
			return System.Net.Dns.GetHostName();
		}
		
		#region Fields
		private string[] extensions;
		private string[] authMethods;
		private string hostName;
		private bool useEHLO;
		private string mailAgent;
		#endregion

		#region Init/Done
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="Constructor"]/*' />
		protected CustomSmtp() : base()
		{
			// The defaults are EHLO enabled, an empty HostName (so the DNS name is used) and the
			// mail agent string for the X-Mailer header.
			this.extensions = null;
			this.authMethods = null;
			this.useEHLO = true;
			this.hostName = String.Empty;
			this.mailAgent = "Sample Mail Agent";
		}
		#endregion
		//---------------------------------------------------------------------

		#region Overriden methods
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendHelo"]/*' />
		protected virtual void SendHelo()
		{
			// The 220 greeting is awaited first. EHLO accepts 250 or 530. When ExplicitStartTls
			// returns true, the greeting is repeated over the new channel and only 250 is
			// accepted. Authentication happens only on the EHLO path, after TLS.
			WaitResponse(new int[] { 220 });
			if (UseEHLO)
			{
				EHLO(new int[] { 250, 530 });
				if (ExplicitStartTls())
					EHLO(new int[] { 250 });
				AUTH();
			}
			else
			{
				HELO(new int[] { 250, 530 });
				if (ExplicitStartTls())
					HELO(new int[] { 250 });
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendMailFrom"]/*' />
		protected virtual void SendMailFrom(string mailFrom)
		{
			string aliasName = null;
			string email = null;
			MailMessage.GetEmailAddressParts(mailFrom, ref aliasName, ref email);
			SendCommandSync("MAIL FROM: <{0}>", new int[] { 250 }, new object[] { email });
		}
		//---------------------------------------------------------------------
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendRecipients"]/*' />
		protected virtual void SendRecipients(ICollection recipients)
		{
			// A null or empty collection raises SmtpError -201 before any RCPT command is sent.
			if ((recipients == null) || (recipients.Count == 0))
				throw new SmtpError(
					SmtpError.RcptListInvalid, 
					SmtpError.RcptListInvalidCode);
			// One RCPT TO goes out per entry, in order, each requiring 250. Entries are not
			// checked for duplicates here.
			foreach (string recipient in recipients)
			{
				string aliasName = null;
				string email = null;
				MailMessage.GetEmailAddressParts(recipient, ref aliasName, ref email);
				SendCommandSync("RCPT TO: <{0}>", new int[] { 250 }, new object[] { email });
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendData"]/*' />
		protected virtual void SendData(DataStringCollection data)
		{
			// Null or empty data raises SmtpError -200 before DATA is sent.
			if ((data == null) || (data.Count == 0))
				throw new SmtpError(
					SmtpError.DataListInvalid, 
					SmtpError.DataListInvalidCode);
			// 354 is the go-ahead for the message lines. They are followed by the "." terminator
			// and a final 250 that confirms acceptance.
			SendCommandSync("DATA", new int[] { 354 });
			SendMultipleData(data, ".");
			WaitResponse(new int[] { 250 });
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendQuit"]/*' />
		protected virtual void SendQuit()
		{
			// QUIT goes through SendSilentCommand rather than SendCommandSync, with 221 expected.
			SendSilentCommand("QUIT", new int[] {221});
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendReset"]/*' />
		protected virtual void SendReset()
		{
			SendCommandSync("RSET", new int[] {250});
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendNoop"]/*' />
		protected virtual void SendNoop()
		{
			SendCommandSync("NOOP", new int[] {250});
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="SendMessage"]/*' />
		protected virtual void SendMessage(DataStringCollection data, string mailFrom, ICollection recipients)
		{
			// The headers are inserted only when missing. They go into the caller's collection, so
			// the data is changed in place.
			HeaderFieldList.InsertHeaderFieldIfNeed(data, "X-Mailer", MailAgent);
			HeaderFieldList.InsertHeaderFieldIfNeed(data, "Message-ID", GenMessageID());
			// Bcc is stripped before any command is sent, so the transmitted header never names
			// blind recipients.
			RemoveBcc(data);
			SendMailFrom(mailFrom);
			SendRecipients(recipients);
			SendData(data);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="GenMessageID"]/*' />
		protected virtual string GenMessageID()
		{
			return MailUtils.GenerateMessageID(GetLocalHostName());
		}		
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="GetDefaultPort"]/*' />
		protected override int GetDefaultPort()
		{
			return MailUtils.DefaultSmtpPort;
		}				
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="GetResponseCode"]/*' />
		protected override int GetResponseCode(string response)
		{
			// Empty lines and continuation lines such as "250-SIZE" yield 0. A final line such as
			// "250 OK" yields 250, and non-numeric leading characters also give 0.
			if (StringUtils.IsEmpty(response) || (response.IndexOf('-') == 3))
				return 0;
			return StringUtils.StrToIntDef(response.Substring(0, 3), 0);
		}
		#endregion		
		
		#region Public methods
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="StartTls"]/*' />
		public override void StartTls()
		{
			// The server must answer 220 to STARTTLS before the base class switches the connection
			// to TLS.
			SendCommandSync("STARTTLS", new int[] {220});
			base.StartTls ();
		}		
		#endregion
		
		#region Properties
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="AuthMethods"]/*' />
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string[] AuthMethods
		{
			get {return authMethods;}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="Extensions"]/*' />
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string[] Extensions
		{
			get {return extensions;}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="HostName"]/*' />
		[DefaultValue("")]
		public string HostName
		{
			get {return hostName;}
			set
			{
				if (hostName != value)
				{
					hostName = value;
					OnChanged(new PropertyChangedEventArgs("HostName"));						
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="UseEHLO"]/*' />
		[DefaultValue(true)]
		public bool UseEHLO
		{
			get {return useEHLO;}
			set
			{
				if (useEHLO != value)
				{
					useEHLO = value;
					OnChanged(new PropertyChangedEventArgs("UseEHLO"));						
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/CustomSmtp.xml" path='docs/member[@name="MailAgent"]/*' />
		[DefaultValue("Sample Mail Agent")]
		public string MailAgent
		{
			get {return mailAgent;}
			set
			{
				if (mailAgent != value)
				{
					mailAgent = value;
					OnChanged(new PropertyChangedEventArgs("MailAgent"));						
				}
			}
		}
		#endregion
	}
	
	/// Object-client for SMTP-protocol
	/// <include file="Docs/Smtp.xml" path='docs/member[@name="Smtp"]/*' />
	[System.Drawing.ToolboxBitmap(typeof(Smtp), "Smtp.bmp")]
	public class Smtp : CustomSmtp
	{
		//---------------------------------------------------------------------
		#region Init/Done
		private string mailFrom;
		private string[] mailToList;
		private DataStringCollection mailData;
		//-------------------

		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Constructor"]/*' />
		public Smtp() : base()
		{
			// A null MailToList means no default recipients. MailData starts as an empty
			// collection and is used when Send gets no message.
			this.mailFrom = String.Empty;
			this.mailToList = null;
			this.mailData = new DataStringCollection();
		}
		#endregion
		//---------------------------------------------------------------------
		#region Events handlers
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="OpenSession"]/*' />
		protected override void OpenSession()
		{
			// The greeting, optional STARTTLS and authentication all happen when the session
			// opens.
			SendHelo();
		}
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="CloseSession"]/*' />
		protected override void CloseSession()
		{
			SendQuit();
		}
		#endregion
		
		#region Overriden methods
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="SendKeepAlive"]/*' />
		protected override void SendKeepAlive()
		{
			// Keep-alive is a NOOP that must get 250.
			Noop();
		}
		#endregion
		
		#region Send
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Send"]/*' />
		public void Send()
		{
			// This sends the MailMessage property. When it is null, Send(MailMessage) falls back
			// to MailData.
			Send(MailMessage);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Send1"]/*' />
		public void Send(MailMessage message)
		{
			ArrayList recipients = new ArrayList();
			if (MailToList != null)
				recipients.AddRange(MailToList);
			// Here the message's From address overrides MailFrom when it is non-empty; MailFrom is
			// only the fallback.
			string mailFrom = MailFrom;
			if (message != null)
			{
				if (!StringUtils.IsEmpty(message.From.FullAddress))
					mailFrom = message.From.FullAddress;
				message.ToList.GetEmailList(recipients, false);
				message.CcList.GetEmailList(recipients, false);
				message.BccList.GetEmailList(recipients, false);
				DataStringCollection data = new DataStringCollection();
				message.SaveMessage(data);
				SendMessage(data, mailFrom, recipients);
			}
			else
				SendMessage(MailData, mailFrom, recipients);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Send2"]/*' />
		public void Send(string[] message)
		{
			DataStringCollection tmpData = new DataStringCollection();
			tmpData.AddRange(message);
			Send(tmpData);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Send3"]/*' />
		public void Send(DataStringCollection message)
		{
			// The header is loaded into a throwaway MailMessage only to find the sender and
			// recipients. The caller's collection is what gets sent, and SendMessage edits it.
			ArrayList recipients = new ArrayList();
			string mailFrom = MailFrom;
			using (MailMessage tmpMessage = new MailMessage())
			{
				tmpMessage.LoadHeader(message);
				// The precedence is reversed from Send(MailMessage): MailFrom wins, and the
				// header's From is used only when MailFrom is empty.
				if (StringUtils.IsEmpty(mailFrom))
					mailFrom = tmpMessage.From.FullAddress;
				// A non-empty MailToList replaces the header recipients entirely rather than
				// adding to them.
				if (MailToList != null && (MailToList.Length > 0))
					recipients.AddRange(MailToList);
				else
				{
					tmpMessage.ToList.GetEmailList(recipients, false);
					tmpMessage.CcList.GetEmailList(recipients, false);
					tmpMessage.BccList.GetEmailList(recipients, false);
				}
			}
			SendMessage(message, mailFrom, recipients);
		}
		#endregion
		
		#region Public methods
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Reset"]/*' />
		public void Reset()
		{
			SendReset();
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="Noop"]/*' />
		public void Noop()
		{
			SendNoop();
		}
		#endregion
		
		#region Properties
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="MailFrom"]/*' />
		[DefaultValue("")]
		public string MailFrom
		{
			get {return mailFrom;}
			set
			{
				if (mailFrom != value)
				{
					mailFrom = value;
					OnChanged(new PropertyChangedEventArgs("MailFrom"));						
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="MailToList"]/*' />
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[DefaultValue(null)]
		public string[] MailToList
		{
			get {return mailToList;}
			set
			{
				// Unlike the other setters, this raises the change notification even when the same
				// array is assigned again.
				mailToList = value;
				OnChanged(new PropertyChangedEventArgs("MailToList"));						
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/Smtp.xml" path='docs/member[@name="MailData"]/*' />
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DataStringCollection MailData
		{
			get { return mailData; }
		}
		#endregion
	}
}
