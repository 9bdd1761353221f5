/*
 * Represents a multipart MIME part through a private inner MailMessage that renders and parses the
 * child bodies and stores the boundary. Writing copies Bodies into the inner message and generates
 * a boundary in AssignBodyHeader; GetSourceStream then renders that message. Reading takes the
 * boundary from the header; DataAdded then parses the decoded text in the inner message and copies
 * the parts back into Bodies with shifted offsets. Load, save and data events of the inner message
 * are forwarded to the message that owns this body.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;

namespace Expand.Net
{
	/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="C:MultipartBody"]/*' />
	public class MultipartBody : MessageBody
	{
		/// <summary>
		/// Created lazily by the Bodies getter.
		/// </summary>
		private MessageBodyList bodies;
		/// <summary>
		/// The private inner message, distinct from the inherited MailMessage property, which
		/// returns the owner's message.
		/// </summary>
		private MailMessage mailMessage;
		private string contentSubType;
		
		/// <summary>
		/// The boundary lives only in the inner message; Update runs only when it changes.
		/// </summary>
		private void SetBoundary(string theValue)
		{
			if (Boundary != theValue)
			{
				mailMessage.SetBoundary(theValue);
				Update();
			}
		}
		
		/// <summary>
		/// Forwarding lets handlers on the outer message serve nested parts too.
		/// </summary>
		private void DoSaveAttachment(object sender, GetBodyStreamEventArgs e)
		{
			MailMessage.OnSaveAttachment(e);
		}
		
		private void DoLoadAttachment(object sender, GetBodyStreamEventArgs e)
		{
			MailMessage.OnLoadAttachment(e);
		}
		
		private void DoDataAdded(object sender, BodyDataAddedEventArgs e)
		{
			e.Data.Position = 0;
			MailMessage.OnDataAdded(e);
		}

		/// <summary>
		/// Adds this part's encodedStart to each child's offsets; a child starting at 120 inside a
		/// part starting at 1000 moves to 1120. Nested multiparts get the same shift recursively.
		/// </summary>
		private void FixRawBodyStart(MessageBodyList bodies)
		{
			foreach (MessageBody body in bodies)
			{
				body.encodedStart = body.EncodedStart + this.encodedStart;
				body.rawStart = body.RawStart + this.encodedStart;
				if (body is MultipartBody)
					FixRawBodyStart(((MultipartBody)body).Bodies);
			}
		}
		
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:Dispose(System.Boolean)"]/*' />
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (bodies != null)
				{
					// Both the list and the inner message are owned and disposed here.
					bodies.Dispose();
					bodies = null;
				}
				if (mailMessage != null)
				{
					mailMessage.Dispose();
					mailMessage = null;
				}
			}
			base.Dispose(disposing);
		}
		
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:HasEncodedData"]/*' />
		protected override bool HasEncodedData()
		{
			return false;
		}
			
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:AssignBodyHeader(Expand.Net.DataStringCollection)"]/*' />
		protected internal override void AssignBodyHeader(DataStringCollection source)
		{
			// The inner message is rebuilt from Bodies and gets a fresh boundary before that
			// boundary is written. GetSourceStream renders whatever was copied here, so this
			// method must run first.
			mailMessage.Clear();
			Bodies.CopyTo(mailMessage.Bodies);
			mailMessage.GenerateBoundary();
			if (! StringUtils.IsEmpty(ContentSubType))
				HeaderFieldList.AddHeaderArrayField(source, 
					new string[] {ContentType, "type=\"" + ContentSubType + "\"", "boundary=\"" + Boundary + "\""}, 
					"Content-Type", ";");
			else
				HeaderFieldList.AddHeaderArrayField(source, 
					new string[] {ContentType, "boundary=\"" + Boundary + "\""}, 
					"Content-Type", ";");
			if (ExtraFields != null)
				source.AddRange(ExtraFields);
			// The empty line follows the header fields, as MIME requires before the content.
			source.Add(String.Empty);
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:ParseBodyHeader(System.Int32,System.Collections.IList,Expand.Net.HeaderFieldList)"]/*' />
		protected internal override void ParseBodyHeader(int bodyPos, IList source, HeaderFieldList fieldList)
		{
			base.ParseBodyHeader(bodyPos, source, fieldList);
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type");
			// Stored in the inner message so that its later parsing of the content splits on this
			// boundary.
			SetBoundary(HeaderFieldList.GetHeaderFieldValueItem(s, "boundary="));
			ContentSubType = HeaderFieldList.GetHeaderFieldValueItem(s, 
				"type=");
			// Set after base parsing, so any transfer encoding the header named is replaced by
			// None.
			Encoding = EncodeMethod.None;
		}
		
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:GetSourceStream"]/*' />
		protected override Stream GetSourceStream()
		{
			DataStringCollection stringList = new DataStringCollection();
			mailMessage.InternalAssignBodies(stringList);
			Stream result = new MemoryStream();
			stringList.SaveToStream(result);
			result.Position = 0;
			return result;
		}
		
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:GetDestinationStream"]/*' />
		protected override Stream GetDestinationStream()
		{
			return new MemoryStream();
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:DataAdded(System.IO.Stream)"]/*' />
		protected override void DataAdded(Stream data)
		{
			// Base DataAdded is not called, so no DataAdded event is raised for this body itself;
			// the line count is set here because HasEncodedData returns false.
			data.Position = 0;
			DataStringCollection stringList = new DataStringCollection();
			stringList.LoadFromStream(data);
			mailMessage.ParseBodies(stringList);
			mailMessage.Bodies.CopyTo(Bodies);
			FixRawBodyStart(Bodies);
			encodedLines = stringList.Count;
		}
		
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:Init"]/*' />
		protected override void Init()
		{
			base.Init();
			// Runs inside the base constructor, so the inner message exists before Clear sets the
			// boundary.
			mailMessage = new MailMessage();
			mailMessage.SaveAttachment += new GetBodyStreamEventHandler(DoSaveAttachment);
			mailMessage.LoadAttachment += new GetBodyStreamEventHandler(DoLoadAttachment);
			mailMessage.DataAdded += new BodyDataAddedEventHandler(DoDataAdded);
			bodies = null;
		}
		
		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:CreateBody(Expand.Net.MessageBody@)"]/*' />
		protected override void CreateBody(ref MessageBody clone)
		{
			if (clone == null)
				clone = new MultipartBody();
			if (clone is MultipartBody)
			{
				MultipartBody newClone = (MultipartBody)clone;
				// Children are copied into the clone's own list, followed by the boundary and
				// subtype.
				Bodies.CopyTo(newClone.Bodies);
				newClone.SetBoundary(Boundary);
				newClone.ContentSubType = ContentSubType;
			}
			base.CreateBody(ref clone);
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="C:#ctor"]/*' />
		public MultipartBody()
		{
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="M:Clear"]/*' />
		public override void Clear()
		{
			base.Clear();
			// Disposed and dropped so the next Bodies access makes a new list bound to the current
			// owner.
			if (bodies != null)
				bodies.Dispose();
			bodies = null;
			// "multipart/mixed" is the default; the boundary starts empty and AssignBodyHeader
			// generates one.
			ContentType = "multipart/mixed";
			ContentSubType = string.Empty;
			Encoding = EncodeMethod.None;
			SetBoundary(string.Empty);
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="P:Boundary"]/*' />
		[Browsable(false)]		
		public string Boundary
		{
			get { return mailMessage.Boundary; }
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="P:Bodies"]/*' />
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Editor("Expand.Net.Design.clMessageBodiesEditor, Expand.Net.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
		public MessageBodyList Bodies
		{
			get 
			{
				if (bodies == null)
					bodies = new MessageBodyList(MailMessage);
				return bodies; 
			}
		}

		/// <include file='En/MultipartBody.xmldoc' path='clDocs/docs/member[@name="P:ContentSubType"]/*' />
		[DefaultValue("")]
		public string ContentSubType
		{
			get { return contentSubType; }
			set
			{
				if (contentSubType != value)
				{
					contentSubType = value;
					Update();
				}
			}
		}
	}
}
