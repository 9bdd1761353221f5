/*
 * Base for each MIME part of a message: subclasses supply the source and destination streams and
 * the header handling, while this class runs the shared Encoder and raises events on the owning
 * message. Outgoing data flows from GetSourceStream through EncodeData into the MemoryStream that
 * GetData returns. Incoming data goes through AddData: BeforeDataAdded trims it, DecodeData writes
 * it into GetDestinationStream, and DataAdded reports it. The constructor calls the virtual Init
 * and then Clear, and property setters reach the message only through the owning MessageBodyList.
 */
using System;
using System.Collections;
using System.IO;
using System.ComponentModel;

namespace Expand.Net
{	
	/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="C:MessageBody"]/*' />
	[TypeConverter("Expand.Net.Design.MessageBodyConverter, Expand.Net.Design")]
	public abstract class MessageBody : IDisposable
	{
		private string contentType;
		/// <summary>
		/// The body's own choice; the Encoding getter may return the message's encoding instead.
		/// </summary>
		private EncodeMethod encoding;
		private Encoder encoder;
		private string contentDisposition;
		private string[] extraFields;
		private StringCollectionEx rawHeader;
		/// <summary>
		/// Header names this type handles, built by RegisterFields during Init.
		/// </summary>
		private StringCollectionEx knownFields;
		/// <summary>
		/// Set by AddData only for parts that hold their own encoded data.
		/// </summary>
		private long encodedSize;
		internal int encodedLines;
		/// <summary>
		/// While null, MailMessage is null and Update does nothing.
		/// </summary>
		internal MessageBodyList owner;
		/// <summary>
		/// Copied by CreateBody and shifted by MultipartBody when this body is nested.
		/// </summary>
		internal long encodedStart;
		internal long rawStart;
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="O:GetSourceStream"]/*' />
		protected abstract Stream GetSourceStream();
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="O:GetDestinationStream"]/*' />
		protected abstract Stream GetDestinationStream();

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="C:Finalize"]/*' />
		~MessageBody()
		{
			// Passing false leaves the encoder untouched during finalization.
			Dispose(false);
		}
		
		/// <summary>
		/// Relays encoder progress to the owning message as a body-level event.
		/// </summary>
		private void DoEncoderProgress(object sender, EncoderProgressEventArgs e)
		{
			MailMessage.OnEncodingProgress(new BodyEncodingProgressEventArgs(
				this, e.BytesProceed, e.TotalBytes));
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:Dispose(System.Boolean)"]/*' />
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (encoder != null)
				{
					encoder.Dispose();
					encoder = null;
				}
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:HasEncodedData"]/*' />
		protected virtual bool HasEncodedData()
		{
			return true;
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:AddData(System.IO.Stream,System.Int32)"]/*' />
		protected internal void AddData(Stream data, int encodedLines)
		{
			// The destination stream is disposed when this block ends, after DataAdded has used
			// it.
			using (Stream stream = this.GetDestinationStream())
			{
				// Size and line count are kept only for parts with their own encoded data and
				// non-empty input; MultipartBody returns false here and counts its lines in
				// DataAdded.
				if (HasEncodedData() && data.Length > 0 && encodedLines > 0)
				{
					encodedSize = data.Length;
					this.encodedLines = encodedLines;
				}
				BeforeDataAdded(data);
				// BeforeDataAdded leaves the position at the end, so decoding needs a rewind.
				data.Seek(0, SeekOrigin.Begin);
				// A null destination, such as one left unset by a SaveAttachment handler, skips
				// both decoding and DataAdded.
				if (stream != null)
				{
					DecodeData(data, stream);
					DataAdded(stream);
				}
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:GetData"]/*' />
		protected internal Stream GetData()
		{
			using (Stream source = GetSourceStream())
			{
				// The caller owns the returned stream; the source is disposed here.
				Stream destination = new MemoryStream();
				// Stream.Null means there is nothing to read, so an empty, rewound stream is
				// returned.
				if (source != Stream.Null)
					EncodeData(source, destination);
				destination.Seek(0, SeekOrigin.Begin);
				return destination;
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:AssignBodyHeader(Expand.Net.DataStringCollection)"]/*' />
		protected internal virtual void AssignBodyHeader(DataStringCollection source)
		{
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:ParseBodyHeader(System.Int32,System.Collections.IList,Expand.Net.HeaderFieldList)"]/*' />
		protected internal virtual void ParseBodyHeader(int bodyPos, IList source, HeaderFieldList fieldList)
		{
			// Only quoted-printable and base64, compared in lowercase, change Encoding; any other
			// value keeps the current setting.
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type");
			ContentType = HeaderFieldList.GetHeaderFieldValueItem(s, "");
			s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, 
				"Content-Transfer-Encoding").ToLower(System.Globalization.CultureInfo.InvariantCulture);
			if (s.Equals("quoted-printable"))
				Encoding = EncodeMethod.QuotedPrintable;
			else if (s.Equals("base64"))
				Encoding = EncodeMethod.Base64;
			s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Disposition");
			ContentDisposition = HeaderFieldList.GetHeaderFieldValueItem(s, "");
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:Update"]/*' />
		protected void Update()
		{
			// A detached body has no message, so its changes go unreported.
			if (MailMessage != null)
				MailMessage.Update();
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:GetBodyEncoding"]/*' />
		protected virtual EncodeMethod GetBodyEncoding()
		{
			// In a message that is not multipart, the body follows the message's encoding and
			// ignores its own field.
			if (MailMessage != null && ! MailMessage.IsMultiPartContent)
				return MailMessage.Encoding;
			return encoding;
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:EncodeData(System.IO.Stream,System.IO.Stream)"]/*' />
		protected virtual void EncodeData(Stream source, Stream destination)
		{
			// Needs an owning message for the line width.
			encoder.CharsPerLine = MailMessage.CharsPerLine;
			encoder.EncodeMethod = Encoding;
			encoder.Encode(source, destination);
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:DecodeData(System.IO.Stream,System.IO.Stream)"]/*' />
		protected virtual void DecodeData(Stream source, Stream destination)
		{
			// On failure, the partial output is discarded, the source is rewound and decoding is
			// repeated with EncodeMethod.None.
			try
			{
				encoder.EncodeMethod = Encoding;
				encoder.Decode(source, destination);
			}
			catch
			{
				destination.SetLength(0);
				source.Seek(0, SeekOrigin.Begin);
				encoder.EncodeMethod = EncodeMethod.None;
				encoder.Decode(source, destination);
			}
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:BeforeDataAdded(System.IO.Stream)"]/*' />
		protected virtual void BeforeDataAdded(Stream data)
		{
			// Removes the last CRLF characters
			if (data.Length > 1)
			{
				// Reading the last two bytes leaves the position at the end. For example "abc\r\n"
				// (5 bytes) shrinks to 3, and input shorter than two bytes is left alone.
				data.Position = data.Length - 2;
				byte[] b = new byte[2];
				data.Read(b, 0, 2);
				if (b[0] == 0xD && b[1] == 0xA)
					data.SetLength(data.Length - 2);
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:DataAdded(System.IO.Stream)"]/*' />
		protected virtual void DataAdded(Stream data)
		{
			// Rewound so event handlers read the decoded data from the start.
			data.Position = 0;
			MailMessage.OnDataAdded(new BodyDataAddedEventArgs(this, data));
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:Init"]/*' />
		protected virtual void Init()
		{
			// Init runs before Clear: knownFields must exist before RegisterFields, and rawHeader
			// before Clear empties it.
			encoder = new Encoder();
			encoder.SuppressCrlf = false;
			encoder.Progress += new EncoderProgressEventHandler(DoEncoderProgress);
			extraFields = null;
			knownFields = new StringCollectionEx();
			RegisterFields();
			rawHeader = new StringCollectionEx();
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:RegisterField(System.String)"]/*' />
		protected void RegisterField(string fieldName)
		{
			// A name already present is not added again.
			if (! knownFields.Contains(fieldName, true))
				knownFields.Add(fieldName);
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:RegisterFields"]/*' />
		protected virtual void RegisterFields()
		{
			RegisterField("Content-Type");
			RegisterField("Content-Transfer-Encoding");
			RegisterField("Content-Disposition");
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:CreateBody(Expand.Net.MessageBody@)"]/*' />
		protected virtual void CreateBody(ref MessageBody clone)
		{
			// ExtraFields is shared by reference; raw header lines are appended to the clone's
			// collection, which is empty after construction; offsets are written straight to the
			// fields because they have no setters.
			clone.ExtraFields = ExtraFields;
			clone.ContentType = ContentType;
			clone.Encoding = Encoding;
			clone.ContentDisposition = ContentDisposition;
			clone.rawHeader.AddRange(RawHeader.ToArray());
			clone.encodedSize = this.EncodedSize;
			clone.encodedLines = this.EncodedLines;
			clone.encodedStart = this.EncodedStart;
			clone.rawStart = this.RawStart;
		}
		
		protected internal StringCollectionEx KnownFields
		{
			get { return knownFields; }
		}
		
		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="C:#ctor"]/*' />
		protected MessageBody()
		{
			// Both calls are virtual, so a subclass's Init and Clear run here, before its own
			// constructor body.
			Init();
			Clear();
		}


		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:Clear"]/*' />
		public virtual void Clear()
		{
			extraFields = null;
			ContentType = string.Empty;
			// During construction there is no owner yet, so Encoding starts as None.
			Encoding = MailMessage != null ? MailMessage.Encoding : 
				EncodeMethod.None;
			ContentDisposition = string.Empty;
			RawHeader.Clear();
			encodedSize = 0;
			encodedLines = 0;
			encodedStart = 0;
			rawStart = 0;
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:Clone"]/*' />
		public MessageBody Clone()
		{
			// Passing null lets the most derived CreateBody create the instance, and each override
			// then fills in its own fields.
			MessageBody clone = null;
			CreateBody(ref clone);
			return clone;
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:RawHeader"]/*' />
		[Browsable(false)]
		public StringCollectionEx RawHeader
		{
			get { return rawHeader; }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:MailMessage"]/*' />
		[Browsable(false)]
		public MailMessage MailMessage
		{
			// Null when the body is in no list, or when the list has no owner.
			get { return owner == null ? null : owner.Owner; }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:ContentType"]/*' />
		[DefaultValue("")]
		public string ContentType
		{
			get { return contentType; }
			set
			{
				if (contentType != value)
				{
					contentType = value;
					Update();
				}
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:ContentDisposition"]/*' />
		[DefaultValue("")]
		public string ContentDisposition
		{
			get { return contentDisposition; }
			set
			{
				if (contentDisposition != value)
				{
					contentDisposition = value;
					Update();
				}
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:Encoding"]/*' />
		[DefaultValue(EncodeMethod.None)]
		public EncodeMethod Encoding
		{
			// May differ from the stored field (see GetBodyEncoding); the setter compares against
			// the field, not this getter.
			get { return GetBodyEncoding(); }
			set
			{
				if (encoding != value)
				{
					encoding = value;
					Update();
				}
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:Index"]/*' />
		[Browsable(false)]
		public int Index
		{
			// Throws a NullReferenceException when the body belongs to no list.
			get { return owner.IndexOf(this); }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:ExtraFields"]/*' />
		[DefaultValue(null)]
		public string[] ExtraFields
		{
			get { return extraFields; }
			set
			{
				// Assigned and reported without comparing, unlike the other setters.
				extraFields = value;
				Update();
			}
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:EncodedSize"]/*' />
		[Browsable(false)]
		public long EncodedSize
		{
			get { return encodedSize; }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:EncodedLines"]/*' />
		[Browsable(false)]
		public int EncodedLines
		{
			get { return encodedLines; }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:EncodedStart"]/*' />
		[Browsable(false)]
		public long EncodedStart
		{
			get { return encodedStart; }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="P:RawStart"]/*' />
		[Browsable(false)]
		public long RawStart
		{
			get { return rawStart; }
		}

		/// <include file='En/MessageBody.xmldoc' path='clDocs/docs/member[@name="M:Dispose"]/*' />
		public void Dispose()
		{
			Dispose(true);
			// Dispose(true) has already released the encoder, so finalization is not needed.
			GC.SuppressFinalize(this);
		}
	}
}
