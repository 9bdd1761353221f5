/*
 * Represents a file-backed MIME part whose data comes from a file, or from a stream that a
 * LoadAttachment or SaveAttachment handler of the owning message supplies. Setting FileName on a
 * body whose message is not parsing opens the source once, so the Encoder can choose a transfer
 * encoding. Parsing recovers FileName through a chain of header fallbacks. AssignBodyHeader and
 * GetBodyContentID add and strip the Content-ID angle brackets as inverses of each other.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;

namespace Expand.Net
{
	/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="C:AttachmentBody"]/*' />
	public class AttachmentBody : MessageBody
	{
		/// <summary>
		/// Held without angle brackets; AssignBodyHeader adds them back when writing.
		/// </summary>
		private string contentId;
		private string fileName;
		/// <summary>
		/// True only while AssignEncodingIfNeed probes the source, so a missing file yields
		/// Stream.Null there instead of an exception from the FileStream constructor.
		/// </summary>
		private bool checkFileExists;
		
		/// <summary>
		/// Runs only for a body attached to a message that is not parsing, since ParseBodyHeader
		/// takes a parsed body's encoding from its own header.
		/// </summary>
		private void AssignEncodingIfNeed()
		{
			if (MailMessage != null && ! MailMessage.IsParse)
			{
				checkFileExists = true;
				// The finally resets the flag even when detection throws, so later GetData calls
				// open the file directly again.
				try
				{
					// Both the probe stream and the encoder are disposed as soon as the preferred
					// encoding is known.
					using (Stream source = GetSourceStream())
					using (Encoder encoder = new Encoder())
						Encoding = encoder.GetPreferredEncoding(source);
				}
				finally
				{
					checkFileExists = false;
				}
			}
		}
		
		/// <summary>
		/// Parses the header fields starting at bodyPos into a fresh list and names the part after
		/// its Subject, so a Subject of "Report" gives "Report.eml".
		/// </summary>
		private string GetMessageRfc822FileName(int bodyPos, IList source)
		{
			HeaderFieldList tmpFieldList = new HeaderFieldList();
			HeaderFieldList.GetHeaderFieldList(bodyPos, source, tmpFieldList);
			return HeaderFieldList.GetHeaderFieldValue(source, 
				tmpFieldList, "Subject") + ".eml";
		}
		
		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:GetBodyContentID(System.Collections.IList,Expand.Net.HeaderFieldList)"]/*' />
		protected string GetBodyContentID(IList source, HeaderFieldList fieldList)
		{
			// One leading '<' and one trailing '>' are removed, so "<img1@host>" becomes
			// "img1@host"; an empty value is returned unchanged.
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, 
				"Content-ID");
			if (! StringUtils.IsEmpty(s) && s[0] == '<')
				s = s.Substring(1);
			if (! StringUtils.IsEmpty(s) && s[s.Length - 1] == '>')
				s = s.Substring(0, s.Length - 1);
			return s;
		}
		
		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:AssignBodyHeader(Expand.Net.DataStringCollection)"]/*' />
		protected internal override void AssignBodyHeader(DataStringCollection source)
		{
			// With a file name, Content-Type carries a name parameter made from the extracted file
			// name, encoded with the message's charset, encoding and line width; without a content
			// type no Content-Type line is written.
			if (! StringUtils.IsEmpty(ContentType))
			{
				if (! StringUtils.IsEmpty(FileName))
					HeaderFieldList.AddHeaderArrayField(source, 
						new string[] {ContentType, "name=\"" + MailMessage.EncodeField(Utils.ExtractFileName(FileName), MailMessage.CharSet, 
							MailMessage.Encoding, MailMessage.CharsPerLine) + "\""}, 
						"Content-Type", ";");
				else
					HeaderFieldList.AddHeaderField(source, "Content-Type", ContentType);
			}
			HeaderFieldList.AddHeaderField(source, 
				"Content-Transfer-Encoding", MailMessage.EncodingMap[(int)Encoding]);
			// An empty ContentDisposition is written as "attachment", so every attachment part
			// gets a Content-Disposition field.
			string s = ContentDisposition;
			if (StringUtils.IsEmpty(s))
				s = "attachment";
			if (! StringUtils.IsEmpty(FileName))
				HeaderFieldList.AddHeaderArrayField(source, 
					new string[] {s, "filename=\"" + MailMessage.EncodeField(Utils.ExtractFileName(FileName), MailMessage.CharSet, 
						MailMessage.Encoding, MailMessage.CharsPerLine) + "\""}, 
					"Content-Disposition", ";");
			else
				HeaderFieldList.AddHeaderField(source, 
					"Content-Disposition", s);
			if (! StringUtils.IsEmpty(ContentID))
				HeaderFieldList.AddHeaderField(source, "Content-ID", 
					"<" + MailMessage.EncodeField(ContentID, MailMessage.CharSet, 
					MailMessage.Encoding, MailMessage.CharsPerLine) + ">");
			// Extra fields come after all generated fields.
			if (ExtraFields != null)
				source.AddRange(ExtraFields);
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:ParseBodyHeader(System.Int32,System.Collections.IList,Expand.Net.HeaderFieldList)"]/*' />
		protected internal override void ParseBodyHeader(int bodyPos, IList source, HeaderFieldList fieldList)
		{
			base.ParseBodyHeader(bodyPos, source, fieldList);
			// Candidates are tried in order: filename= in Content-Disposition, filename= in
			// Content-Type, Content-Description, name= in Content-Type, and, for message/rfc822
			// parts, the Subject plus ".eml". Each candidate is decoded with the message charset
			// and normalized with DefaultFileNameChar, and the first non-empty one is kept.
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, 
				"Content-Disposition");
			FileName = FileUtils.NormalizeWin32Path(MailMessage.DecodeField(HeaderFieldList.GetHeaderFieldValueItem(s, 
				"filename="), MailMessage.CharSet), MailMessage.DefaultFileNameChar);
			if (StringUtils.IsEmpty(FileName))
			{
				s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type");
				FileName = FileUtils.NormalizeWin32Path(MailMessage.DecodeField(HeaderFieldList.GetHeaderFieldValueItem(s, 
					"filename="), MailMessage.CharSet), MailMessage.DefaultFileNameChar);
			}
			if (StringUtils.IsEmpty(FileName))
			{
				FileName = FileUtils.NormalizeWin32Path(MailMessage.DecodeField(HeaderFieldList.GetHeaderFieldValue(source, 
					fieldList, "Content-Description"), MailMessage.CharSet), MailMessage.DefaultFileNameChar);
				// A name with no '.' among its last five characters (an extension of up to four
				// letters) gets ".dat"; for example "report" becomes "report.dat", while "a.gz" and
				// "report.pdf" stay unchanged.
				if (FileName.Length > 3 && FileName.IndexOf('.', Math.Max(0, FileName.Length - 5)) < 0)
					FileName = FileUtils.NormalizeWin32Path(FileName + ".dat", MailMessage.DefaultFileNameChar);
			}
			if (StringUtils.IsEmpty(FileName))
			{
				s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, 
					"Content-Type");
			
				FileName = FileUtils.NormalizeWin32Path(MailMessage.DecodeField(HeaderFieldList.GetHeaderFieldValueItem(s, 
					"name="), MailMessage.CharSet), MailMessage.DefaultFileNameChar);
			}
			// Compared case-insensitively and independent of culture, so "Message/RFC822" also
			// matches.
			if (StringUtils.IsEmpty(FileName) && 
				String.Compare("message/rfc822", ContentType, 
				true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				FileName = FileUtils.NormalizeWin32Path(GetMessageRfc822FileName(bodyPos, source), MailMessage.DefaultFileNameChar);
			ContentID = GetBodyContentID(source, fieldList);
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:GetSourceStream"]/*' />
		protected override Stream GetSourceStream()
		{
			// A LoadAttachment handler may rename the file, and by setting Handled it can supply
			// the stream itself; otherwise the file named after the event is opened read-only with
			// shared read access.
			GetBodyStreamEventArgs args = new GetBodyStreamEventArgs(
				this, FileName);
			MailMessage.OnLoadAttachment(args);
			// Goes through the FileName setter, so a name changed by the handler runs SetFileName.
			FileName = args.FileName;
			if (args.Handled)
				return args.Stream;
			else
				return checkFileExists && ! System.IO.File.Exists(FileName) ? 
					Stream.Null : new FileStream(FileName, FileMode.Open, 
					FileAccess.Read, FileShare.Read);
		}
		
		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:GetDestinationStream"]/*' />
		protected override Stream GetDestinationStream()
		{
			// The stream comes only from the SaveAttachment handler; a null stream makes AddData
			// skip decoding.
			GetBodyStreamEventArgs args = new GetBodyStreamEventArgs(
				this, FileName);
			MailMessage.OnSaveAttachment(args);
			FileName = args.FileName;
			return args.Stream;
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:GetBodyEncoding"]/*' />
		protected override EncodeMethod GetBodyEncoding()
		{
			// A message in UUEncode format forces UUEncode for the attachment whatever the base
			// would choose.
			if (MailMessage != null && MailMessage.MessageFormat == MessageFormat.UUEncode)
				return EncodeMethod.UUEncode;
			return base.GetBodyEncoding();
		}
		
		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:RegisterFields"]/*' />
		protected override void RegisterFields()
		{
			// Adds the two extra header names this type reads to the base's three.
			base.RegisterFields();
			RegisterField("Content-Description");
			RegisterField("Content-ID");
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:SetFileName(System.String)"]/*' />
		protected virtual void SetFileName(string fileName)
		{
			// Skipped when the name is unchanged, which avoids probing the file again.
			if (this.fileName != fileName)
			{
				this.fileName = fileName;
				// Encoding detection runs before Update notifies the owning message.
				AssignEncodingIfNeed();
				Update();
			}
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:CreateBody(Expand.Net.MessageBody@)"]/*' />
		protected override void CreateBody(ref MessageBody clone)
		{
			// A derived CreateBody passes its own instance, so these fields are copied only into
			// an AttachmentBody. A fresh clone has no owner, so setting its FileName opens no
			// file.
			if (clone == null)
				clone = new AttachmentBody();
			if (clone is AttachmentBody)
			{
				AttachmentBody newClone = (AttachmentBody)clone;
				newClone.FileName = FileName;
				newClone.ContentID = ContentID;
			}
			base.CreateBody(ref clone);
		}
		
		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="C:#ctor"]/*' />
		public AttachmentBody() : base()
		{
			// Runs after the base constructor has already called Init and Clear.
			checkFileExists = false;
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="M:Clear"]/*' />
		public override void Clear()
		{
			base.Clear();
			// Goes through SetFileName; with no owner during construction, no file is probed.
			FileName = string.Empty;
			ContentType = "application/octet-stream";
			ContentID = string.Empty;
		}

		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="P:FileName"]/*' />
		[DefaultValue("")]
		public string FileName
		{
			get { return fileName; }
			set { SetFileName(value); }
		}
		
		/// <include file='En/AttachmentBody.xmldoc' path='clDocs/docs/member[@name="P:ContentID"]/*' />
		[DefaultValue("")]
		public string ContentID
		{
			get { return contentId; }
			set
			{
				// Update is called only when the ID really changes.
				if (contentId != value)
				{
					contentId = value;
					Update();
				}
			}
		}
	}
}
