/*
 * Extends a mail message with S/MIME signing, encryption, decryption and verification. Each
 * operation sets isSecuring and wraps its work in BeginInit/EndInit. It then replaces Bodies,
 * ContentType and SMimeContentType, so that the overridden AssignContentType, HasMultiPartContent,
 * CreateBody and CreateSingleBody build or parse the secured layout. Certificates come first from
 * the GetCertificate event, then from the Certificates store by email address, then from
 * internalCertStore opened on a named store. IsEncrypted and IsSigned are computed from the two
 * content type strings alone, which lets DecryptAndVerify peel layers until neither holds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;

namespace Expand.Net
{
	/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="SMimeMessage"]/*' />
	[ToolboxBitmap(typeof(SMimeMessage), "SMimeMessage.bmp")]	
	public class SMimeMessage : MailMessage
	{
		//---------------------------------------------------------------------
		private static readonly object getCertificate = new object();
		//---------------------------------------------------------------------
		private Certificate GetCertificateByStore(CertificateStore store, string email)
		{
			// A CryptError from the lookup becomes null, so callers can fall through to the next
			// store or the next address instead of failing.
			try
			{
				return store.CertificateByEmail(email);
			}
			catch(CryptError)
			{
				return null;
			}
		}
		//---------------------------------------------------------------------
		private Certificate GetEmailCertificate(string fullEmail, string storeName)
		{
			string aliasName = String.Empty;
			string email = String.Empty;
			GetEmailAddressParts(fullEmail, ref aliasName, ref email);
			// Certificates, named "addressbook" in Init, is searched first. Only on a miss is
			// internalCertStore opened on storeName and searched, so a certificate in Certificates
			// wins over one in the named store.
			Certificate result = this.GetCertificateByStore(this.Certificates, email);
			if (result == null)
			{
				this.internalCertStore.Open(storeName);
				result = this.GetCertificateByStore(this.internalCertStore, email);
			}
			return result;
		}
		//---------------------------------------------------------------------
		private Certificate GetRecipientCertificate(string storeName, EmailAddressList emailList)
		{
			// Returns the first recipient, in list order, that has a certificate. Addresses
			// without one are skipped, and the lookup stops at the first match.
			foreach (EmailAddressItem emailItem in emailList)
			{
				Certificate cert = GetEmailCertificate(emailItem.Email, storeName);
				if (cert != null)
					return cert;
			}
			return null;
		}
		//---------------------------------------------------------------------
		private Certificate GetMessageCertificate(string storeName, bool isUseSender)
		{
			// OnGetCertificate
			GetCertificateEventArgs args = new GetCertificateEventArgs();
			args.Handled = false;
			// A certificate supplied by a GetCertificate handler takes precedence. Otherwise the
			// sender's certificate is used when isUseSender is set (verification), else the first
			// recipient with one in To, then Cc, then Bcc (decryption).
			this.OnGetCertificate(args);
			Certificate result = args.Certificate;
			if (result == null)
			{
				if (isUseSender)
					result = GetEmailCertificate(From.Email, storeName);
				else
				{
					result = GetRecipientCertificate(storeName, ToList);
					if (result == null)
						result = GetRecipientCertificate(storeName, CcList);
					if (result == null)
						result = GetRecipientCertificate(storeName, BccList);
				}
			}
			// CryptError code -1 is raised when neither the handler nor any store supplied a
			// certificate.
			if (result == null)
				throw new CryptError(
					"Certificate required to complete operation", 
					 -1);
			return result;
		}
		//---------------------------------------------------------------------
		private void SignDetached(Certificate cert, CertificateList addonCerts)
		{
			// The caller's IncludeRfc822Header is saved and turned off while the signed content is
			// written. The finally block puts it back even if signing throws.
			bool includeRfc822Header = IncludeRfc822Header;
			try
			{
				using (CryptData data = new CryptData())
				{
					DataStringCollection signedContent = new DataStringCollection();
					IncludeRfc822Header = false;
					InternalAssignHeader(signedContent);
					InternalAssignBodies(signedContent);
					//end of message header
					signedContent.Add(String.Empty);
					data.FromStrings(signedContent);
					// signedContent is the same content that was signed, and it is re-parsed into the
					// first body part so the signature still matches what is sent; its last, empty
					// line gives the CRLF that ends the signed content.
					//Create body parts
					this.Bodies.Clear();
					SMimeBody body = new SMimeBody();
					this.Bodies.Add(body);
					HeaderFieldList fieldList = new HeaderFieldList();
					// The header is parsed from the very lines that were signed, so the first body
					// carries exactly the signed headers and text.
					int pos = HeaderFieldList.GetHeaderFieldList(0, signedContent, fieldList);
					body.ParseBodyHeader(pos, signedContent, fieldList);
					pos = ParseAllHeaders(0, signedContent, body.RawHeader);
					body.ExtraFields = ParseExtraFields(body.RawHeader, body.KnownFields);
					// The lines after the returned header position become the body source. For
					// example, with 10 lines and pos 3, the array holds 6 lines copied from
					// indices 4 to 9.
					body.Source = new string[signedContent.Count - pos - 1];
					for (int i = pos + 1; i < signedContent.Count; i++)
						body.Source[i - pos - 1] = signedContent[i];
					EnvelopedBody signedBody = new EnvelopedBody();
					// The signature is computed over data, which holds the same lines as the first
					// body. IsDetachedSignature, IsIncludeCertificate and any extra certificates
					// from the handler are passed through.
					signedBody.Data = cert.Sign(data, IsDetachedSignature, IsIncludeCertificate, addonCerts);
					this.Bodies.Add(signedBody);
				}
			}
			finally
			{
				IncludeRfc822Header = includeRfc822Header;
			}
			// These are set only after signing succeeded. "multipart/signed" makes IsSigned true,
			// so AssignContentType and HasMultiPartContent pick the detached two-part layout.
			ContentType = "multipart/signed";
			SMimeContentType = String.Empty;
			Encoding = EncodeMethod.None;
		}
		//---------------------------------------------------------------------
		private void SignEnveloped(Certificate cert, CertificateList addonCerts)
		{
			using (CryptData data = new CryptData())
			{
				// MessageSource is read into data before Bodies is cleared, so the signature
				// covers the message as it stood before it was replaced by the single smime.p7m
				// part.
				data.FromStrings(MessageSource);
				this.Bodies.Clear();
				EnvelopedBody signedBody = new EnvelopedBody();
				signedBody.FileName = "smime.p7m";
				signedBody.ContentType = "application/x-pkcs7-mime";
				this.Bodies.Add(signedBody);
				signedBody.Data = cert.Sign(data, IsDetachedSignature, IsIncludeCertificate, addonCerts);
				// "application/x-pkcs7-mime" together with "signed-data" makes IsSigned true and
				// IsEncrypted false, so Sign on an already signed message is refused.
				ContentType = "application/x-pkcs7-mime";
				SMimeContentType = "signed-data";
				Encoding = EncodeMethod.Base64;
			}
		}
		//---------------------------------------------------------------------
		private void InternalDecrypt()
		{
			// IsEncrypted is derived from ContentType and SMimeContentType, not
			// from the bodies.
			if (!this.IsEncrypted)
				throw new SMimeMessageError(
					SMimeMessageError.MessageNotEncrypted,
					SMimeMessageError.MessageNotEncryptedCode);
			// While isSecuring is set, Clear leaves the Certificates store open, so certificates
			// imported below survive if the message is cleared during the reload.
			this.isSecuring = true;
			BeginInit();
			try
			{
				// Certificates carried inside the encrypted data are imported into Certificates
				// first. Then the first recipient with a certificate in the "MY" store (or the
				// handler's certificate) decrypts the single body.
				Certificates.ImportFromMessage(((EnvelopedBody)this.Bodies[0]).Data);
				using (CryptData data = GetMessageCertificate("MY", false).Decrypt(((EnvelopedBody)this.Bodies[0]).Data))
				{
					// The decrypted bytes are copied out of the unmanaged buffer and decoded as
					// ASCII, so any byte above 127 turns into '?'. The resulting lines replace
					// MessageSource, which re-parses the inner message.
					byte[] buffer = new byte[data.DataSize];
					System.Runtime.InteropServices.Marshal.Copy(data.Data, buffer, 0, data.DataSize);
					this.MessageSource = StringUtils.GetStringArray(System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length));
					// Clearing the S/MIME type lets DecryptAndVerify see a message that was only
					// encrypted as neither encrypted nor signed, so its loop stops; a signed-data
					// type is kept, so that DecryptAndVerify verifies the signed message next.
					if (!IsSigned)
						SMimeContentType = String.Empty;
				}
			}
			finally
			{
				EndInit();
				this.isSecuring = false;
			}
		}
		//---------------------------------------------------------------------
		private void InternalVerify()
		{
			// Verification is refused unless ContentType and SMimeContentType mark the message as
			// signed.
			if (!this.IsSigned)
				throw new SMimeMessageError(
					SMimeMessageError.MessageNotSigned,
					SMimeMessageError.MessageNotSignedCode);
			this.isSecuring = true;
			BeginInit();
			try
			{
				// A case-insensitive match on "multipart/signed" selects the detached form. Any
				// other signed message is a pkcs7-mime signed-data one.
				if (String.Compare(
					"multipart/signed",
					ContentType,
					true,
                    CultureInfo.InvariantCulture
					) == 0)
					VerifyDetached();
				else
					VerifyEnveloped();
			}
			finally
			{
				EndInit();
				this.isSecuring = false;
			}
		}
		//---------------------------------------------------------------------
		private void VerifyDetached()
		{
			using (CryptData data = new CryptData())
			{
				// The signed content is rebuilt in the same layout SignDetached produced: header
				// lines, a blank line, then the body lines. This is what lets the bytes match the
				// signature in the second body.
				DataStringCollection signedContent = new DataStringCollection();
				SMimeBody body = (SMimeBody)this.Bodies[0];
				if (body.Header != null)
				{
					signedContent.AddRange(body.Header);
					signedContent.Add(String.Empty);
				}
				if (body.Source != null)
					signedContent.AddRange(body.Source);
				data.FromStrings(signedContent);
				Certificates.ImportFromMessage(((EnvelopedBody)this.Bodies[1]).Data);
				// The sender's certificate, looked up from "addressbook" or given by a handler,
				// checks the detached signature. The message is rewritten only after this call
				// returns.
				GetMessageCertificate("addressbook", true).VerifyDetached(data, ((EnvelopedBody)this.Bodies[1]).Data);
				// ContentType and boundary are restored from the inner part before ParseBodies
				// runs. The message then no longer reads as signed, and its bodies come from the
				// verified content alone.
				ContentType = body.ContentType;
				this.SetBoundary(body.Boundary);
				this.Bodies.Clear();
				this.ParseBodies(signedContent);
			}
		}
		//---------------------------------------------------------------------
		private void VerifyEnveloped()
		{
			// As in decryption, certificates in the signed data are imported first. The content
			// unwrapped by the sender's certificate then replaces MessageSource as ASCII lines.
			Certificates.ImportFromMessage(((EnvelopedBody)this.Bodies[0]).Data);
			using (CryptData data = GetMessageCertificate("addressbook", true).VerifyEnveloped(((EnvelopedBody)this.Bodies[0]).Data))
			{
				byte[] buffer = new byte[data.DataSize];
				System.Runtime.InteropServices.Marshal.Copy(data.Data, buffer, 0, data.DataSize);
				this.MessageSource = StringUtils.GetStringArray(System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length));
			}
		}
		//---------------------------------------------------------------------
		private void FillRecipientCerts(CertificateList certs, string storeName, EmailAddressList emailList)
		{
			// A null list adds nothing. Every address in a non-null list must have a certificate:
			// the first one without aborts with CryptError -2, and no partial result is returned.
			if (emailList == null)
				return;
			foreach (EmailAddressItem emailItem in emailList)
			{
				Certificate cert = GetEmailCertificate(emailItem.Email, storeName);
				if (cert == null)
					throw new CryptError(
						"The specified certificate not found", 
						-2);
				certs.Add(cert);
			}
		}
		//---------------------------------------------------------------------
		private void GetEncryptCertificates(string storeName, CertificateList certs)
		{
			GetCertificateEventArgs args = new GetCertificateEventArgs();
			// Extra certificates from the handler are always added. When the handler also supplies
			// a certificate, the recipient lists are not searched at all; otherwise every To, Cc
			// and Bcc address must resolve.
			this.OnGetCertificate(args);
			foreach (Certificate cert in args.ExtraCerts)
				certs.Add(cert);
			if (args.Certificate == null)
			{
				FillRecipientCerts(certs, storeName, ToList);
				FillRecipientCerts(certs, storeName, CcList);
				FillRecipientCerts(certs, storeName, BccList);
			}
			else
				certs.Add(args.Certificate);
		}
		//---------------------------------------------------------------------
		private Certificate GetSignCertificates(string storeName, CertificateList addonCerts)
		{
			// OnGetCertificate
			GetCertificateEventArgs args = new GetCertificateEventArgs();
			args.Handled = false;
			this.OnGetCertificate(args);
			// Extra certificates from the handler go into addonCerts, which is passed to Sign
			// alongside the signing certificate.
			foreach (Certificate cert in args.ExtraCerts)
				addonCerts.Add(cert);
			// The handler's certificate wins; otherwise the sender's own certificate is looked up,
			// and CryptError -1 is raised when none is found.
			Certificate result = args.Certificate;
			if (result == null)
				result = GetEmailCertificate(From.Email, storeName);
			if (result == null)
				throw new CryptError(
					"Certificate required to complete operation", 
					-1);
			return result;
		}
		//---------------------------------------------------------------------
		
		#region Fields
		private CertificateStore certificates;
		private CertificateStore internalCertStore;
		private bool isSecuring;
		private bool isDetachedSignature;
		private bool isIncludeCertificate;
		private string smimeContentType;
		#endregion

		 #region Init/Done
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Init"]/*' />
		protected override void Init()
		{
			// Both stores are created before base.Init runs, so members that touch them, such as
			// Clear closing Certificates, find them non-null if they are reached from there.
			this.internalCertStore = new CertificateStore();
			this.certificates = new CertificateStore();
			this.certificates.StoreName = "addressbook";
			base.Init ();
			isDetachedSignature = true;
			isIncludeCertificate = true;
			this.isSecuring = false;
		}
		#endregion
			
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="OnGetCertificate"]/*' />
		protected virtual void OnGetCertificate(GetCertificateEventArgs e)
		{
			// The delegate is fetched from the component's Events list under the static key. With
			// no subscriber, the arguments keep their defaults and callers fall back to the
			// stores.
			GetCertificateEventHandler getCertificateHandler = 
				(GetCertificateEventHandler)Events[getCertificate];
			if (getCertificateHandler != null)
				getCertificateHandler(this, e);
		}		
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="AssignContentType"]/*' />
		protected override void AssignContentType(DataStringCollection source)
		{
			// Encrypted messages and enveloped signatures go out as a single smime.p7m attachment,
			// while detached signatures use multipart/signed with a protocol and micalg parameter;
			// the content type tells them apart, as in CreateSingleBody.
			if (IsEncrypted ||
				(IsSigned && (String.Compare("multipart/signed", ContentType, true, CultureInfo.InvariantCulture) != 0)))
			{
				// For an encrypted message, this writes ContentType with smime-type, boundary and
				// name parameters, plus an attachment disposition naming smime.p7m.
				HeaderFieldList.AddHeaderArrayField(
					source,
					new string[] { ContentType, "smime-type=" + SMimeContentType, "boundary=\"" + Boundary + "\"", "name=\"smime.p7m\"" },
					"Content-Type",
					";");
				HeaderFieldList.AddHeaderArrayField(
					source,
					new string[] { "attachment", "filename=\"smime.p7m\"" },
					"Content-Disposition",
					";");
			}
			else
				if (IsSigned && IsDetachedSignature)
				HeaderFieldList.AddHeaderArrayField(
					source,
					new string[] { ContentType, "boundary=\"" + Boundary + "\"", "protocol=\"application/x-pkcs7-signature\"", "micalg=sha-256" },
					"Content-Type",
					";");
			else
				base.AssignContentType(source);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="ParseContentType"]/*' />
		protected override void ParseContentType(DataStringCollection source, HeaderFieldList fieldList)
		{
			// base.ParseContentType runs first so ContentType is set. smime-type is then read from
			// the same Content-Type header, since IsEncrypted and IsSigned need both values.
			base.ParseContentType(source, fieldList);
            string header = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type"); 
			SMimeContentType = HeaderFieldList.GetHeaderFieldValueItem(header, "smime-type=");
		}		
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="HasMultiPartContent"]/*' />
		protected override bool HasMultiPartContent()
		{
			// An encrypted message is never multipart. While parsing, a signed message counts as
			// multipart only when it is "multipart/signed". While building, it counts only when
			// IsDetachedSignature is set.
			bool result = base.HasMultiPartContent() && !IsEncrypted;
			if (IsParse)
				result = result && (!IsSigned || (String.Compare("multipart/signed", ContentType, true, CultureInfo.InvariantCulture) == 0));
				else
					result = result && (!IsSigned || IsDetachedSignature);
			return result;
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="CreateBody"]/*' />
		protected override MessageBody CreateBody(MessageBodyList bodies, string contentType, string disposition)
		{
			if (IsSigned)
			{
				MessageBody result;
				// For a signed message, an attachment whose type contains "-signature" past its
				// first character becomes a raw EnvelopedBody. For example,
				// "application/x-pkcs7-signature" does; every other part is an SMimeBody.
				if ((String.Compare("attachment", disposition, true, CultureInfo.InvariantCulture) == 0) &&
					(contentType.ToLower(CultureInfo.InvariantCulture).IndexOf("-signature") > 0))
					result = new EnvelopedBody();
						else
					result = new SMimeBody();
				bodies.Add(result);
				return result;
			}
			else
				return base.CreateBody(bodies, contentType, disposition);
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="CreateSingleBody"]/*' />
		protected override MessageBody CreateSingleBody(DataStringCollection source, MessageBodyList bodies)
		{
			// This uses the same test as AssignContentType's first branch, so an encrypted or
			// enveloped-signed message parses into one opaque EnvelopedBody.
			if (IsEncrypted ||
				(IsSigned && (String.Compare("multipart/signed", ContentType, true, CultureInfo.InvariantCulture) != 0)))
			{
				MessageBody result = new EnvelopedBody();
				bodies.Add(result);
				return result;
			}
			else
				return base.CreateSingleBody(source, bodies);
		}
		

		#region Properties
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="IsEncrypted"]/*' />
		[Browsable(false)]
		public bool IsEncrypted
		{
			get 
			{ 
				// "pkcs7-mime" may appear anywhere in ContentType, ignoring case. With smime-type
				// "enveloped-data" or empty this is true; with "signed-data" it is false and
				// IsSigned is true instead.
				return ((ContentType.ToLower(CultureInfo.InvariantCulture).IndexOf("pkcs7-mime") > -1) &&
					(String.Compare("signed-data", SMimeContentType, true, CultureInfo.InvariantCulture) != 0));
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="IsSigned"]/*' />
		[Browsable(false)]
		public bool IsSigned
		{
			get 
			{ 
				// True for "multipart/signed" exactly, or for pkcs7-mime with "signed-data". The
				// two cases cannot hold at once.
				return ((String.Compare("multipart/signed", ContentType, true, CultureInfo.InvariantCulture) == 0) ||
					((ContentType.ToLower(CultureInfo.InvariantCulture).IndexOf("pkcs7-mime") > -1) &&
					(String.Compare("signed-data", SMimeContentType, true, CultureInfo.InvariantCulture) == 0)));
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Certificates"]/*' />
		[Browsable(false)]
		public CertificateStore Certificates
		{
			get { return certificates; }
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="IsDetachedSignature"]/*' />
		[DefaultValue(true)] 
		[Description("Specifies whether to include a detached signature when signing a message")]
		public bool IsDetachedSignature
		{
			get { return isDetachedSignature; }
			set
			{
				// Update runs only when the value actually changes. The same pattern is used by
				// IsIncludeCertificate and SMimeContentType.
				if (isDetachedSignature != value)
				{
					isDetachedSignature = value;
					Update();
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="IsIncludeCertificate"]/*' />
		[DefaultValue(true)] 
		[Description("Specifies whether to include the signer's certificate with the signed message")]
		public bool IsIncludeCertificate
		{
			get { return isIncludeCertificate; }
			set
			{
				if (isIncludeCertificate != value)
				{
					isIncludeCertificate = value;
					Update();
				}
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="SMimeContentType"]/*' />
		[DefaultValue("")] 
		[Description("Gets or sets the S/MIME body type for the message")]
		public string SMimeContentType
		{
			get { return smimeContentType; }
			set
			{
				if (smimeContentType != value)
				{
					smimeContentType = value;
					Update();
				}
			}
		}
		#endregion
		
		#region Events
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="GetCertificate"]/*' />
		[Description("Occurs when parser needs a certificate for processing secured message")]
		public event GetCertificateEventHandler GetCertificate
		{
			// Handlers live in the component's Events list under the getCertificate key, the same
			// key that OnGetCertificate reads.
			add { Events.AddHandler(getCertificate, value);	}
			remove { Events.RemoveHandler(getCertificate, value); }
		}
		#endregion
		
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Dispose1"]/*' />
		protected override void Dispose( bool disposing )
		{
			// Each store is disposed and nulled, so a second Dispose skips it.
			if (certificates != null)
			{
				certificates.Dispose();
				certificates = null;
			}
			if (internalCertStore != null)
			{
				internalCertStore.Dispose();
				internalCertStore = null;
			}
			base.Dispose (disposing);
		}		
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Constructor"]/*' />
		public SMimeMessage() : base()
		{
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Clear"]/*' />
		public override void Clear()
		{
			BeginInit();
			try
			{
				// The store is closed only when no secure operation is running, so a Clear
				// triggered while signing, encrypting or verifying keeps the imported
				// certificates.
				if (!this.isSecuring)
					Certificates.Close();
				SMimeContentType = String.Empty;
				base.Clear ();
			}
			finally
			{
				EndInit();
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Sign"]/*' />
		public void Sign()
		{
			// An already signed message is refused. The certificate is then chosen from the
			// handler or the sender's entry in "MY".
			if (this.IsSigned)
				throw new SMimeMessageError(
					SMimeMessageError.MessageSigned,
					SMimeMessageError.MessageSignedCode);
			this.isSecuring = true;
			BeginInit();
			try
			{
				using (CertificateList addonCerts = new CertificateList(false))
				{
					Certificate cert = GetSignCertificates("MY", addonCerts);
					// A detached signature yields multipart/signed with a readable first part.
					// Otherwise the whole message is wrapped into a single smime.p7m attachment.
					if (IsDetachedSignature)
						SignDetached(cert, addonCerts);
					else
						SignEnveloped(cert, addonCerts);
				}
			}
			finally
			{
				EndInit();
				this.isSecuring = false;
			}
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Verify"]/*' />
		public void Verify()
		{
			InternalVerify();
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Encrypt"]/*' />
		public void Encrypt()
		{
			// An already encrypted message is refused. Recipient certificates are gathered from
			// "addressbook" or the handler before anything is changed.
			if (IsEncrypted)
				throw new SMimeMessageError(
					SMimeMessageError.MessageEncrypted,
					SMimeMessageError.MessageEncryptedCode);
			this.isSecuring = true;
			BeginInit();
			try
			{
				using (CertificateList certs = new CertificateList(false))
				{
					GetEncryptCertificates("addressbook", certs);
					using (CryptData data = new CryptData())
					{
						// The current MessageSource is captured before Bodies is cleared. It is
						// then encrypted to every gathered certificate and stored as the single
						// smime.p7m body.
						data.FromStrings(MessageSource);
						this.Bodies.Clear();
						EnvelopedBody encryptedBody = new EnvelopedBody();
						encryptedBody.FileName = "smime.p7m";
						encryptedBody.ContentType = "application/x-pkcs7-mime";
						this.Bodies.Add(encryptedBody);
						encryptedBody.Data = Certificate.Encrypt(data, certs);
						ContentType = "application/x-pkcs7-mime";
						SMimeContentType = "enveloped-data";
						Encoding = EncodeMethod.Base64;
					}
				}
			}
			finally
			{
				EndInit();
				this.isSecuring = false;
			}
		}		
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="Decrypt"]/*' />
		public void Decrypt()
		{
			InternalDecrypt();
		}
		//---------------------------------------------------------------------
		/// <include file="Docs/SMimeMessage.xml" path='docs/member[@name="DecryptAndVerify"]/*' />
		public void DecryptAndVerify()
		{
			// Each pass removes one layer, decided by the content type left by the previous step.
			// For example, an encrypted message that holds a signed one is decrypted, then
			// verified, then the loop stops. Errors from either step propagate out of the loop.
			while (true)
			{
				if (IsEncrypted)
					InternalDecrypt();
				else if (IsSigned)
					InternalVerify();
				else
					break;
			}
		}
	}
}
