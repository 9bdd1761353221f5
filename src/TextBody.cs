/*
 * Represents a text part held as an array of lines plus a charset: outgoing, the lines are joined
 * and turned into bytes; incoming, decoded bytes are turned back into lines. The charset is
 * written as a Content-Type parameter and read back from it. The message's charset takes over when
 * the body has none, or on input when the message is not multipart.
 */
using System.IO;
using System.Collections;
using System.ComponentModel;

namespace Expand.Net
{
	/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="C:TextBody"]/*' />
	public class TextBody : MessageBody
	{
		private string[] strings;
		private string charSet;

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:AssignBodyHeader(Expand.Net.DataStringCollection)"]/*' />
		protected internal override void AssignBodyHeader(DataStringCollection source)
		{
			// The charset parameter is added only when both the content type and the charset are
			// set.
			if (! StringUtils.IsEmpty(ContentType) && ! StringUtils.IsEmpty(CharSet))
				HeaderFieldList.AddHeaderArrayField(source, 
					new string[]{ContentType, "charset=\"" + CharSet + "\""}, 
					"Content-Type", ";");
			else if (! StringUtils.IsEmpty(ContentType))
				HeaderFieldList.AddHeaderField(source, "Content-Type", ContentType);
			HeaderFieldList.AddHeaderField(source, "Content-Transfer-Encoding", 
				MailMessage.EncodingMap[(int)Encoding]);
			if (ExtraFields != null)
				source.AddRange(ExtraFields);
		}
		
		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:ParseBodyHeader(System.Int32,System.Collections.IList,Expand.Net.HeaderFieldList)"]/*' />
		protected internal override void ParseBodyHeader(int bodyPos, IList source, HeaderFieldList fieldList)
		{
			base.ParseBodyHeader(bodyPos, source, fieldList);
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type");
			CharSet = HeaderFieldList.GetHeaderFieldValueItem(s, 
				"charset=");
		}

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:GetSourceStream"]/*' />
		protected override Stream GetSourceStream()
		{
			MemoryStream result = new MemoryStream();
			// An empty body charset falls back to the message charset.
			string s = CharSet;
			if (StringUtils.IsEmpty(s))
				s = MailMessage.CharSet;
			byte[] b = Translator.GetBytes(StringUtils.GetStringsAsString(Strings), s);
			result.Write(b, 0, b.Length);
			result.Position = 0;

			return result;
		}
		
		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:GetDestinationStream"]/*' />
		protected override Stream GetDestinationStream()
		{
			return new MemoryStream();
		}
		
		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:DataAdded(System.IO.Stream)"]/*' />
		protected override void DataAdded(Stream data)
		{
			data.Position = 0;
			// The whole decoded stream is read into one buffer before conversion.
			byte[] b = new byte[data.Length];
			data.Read(b, 0, (int)data.Length);
			string s = CharSet;
			// In a message that is not multipart, text is decoded with the message's charset,
			// matching the rule GetBodyEncoding applies to the encoding.
			if (!MailMessage.IsMultiPartContent)
				s = MailMessage.CharSet;
			StringCollectionEx stringList = new StringCollectionEx();
			// The list starts with the current lines before AssignStringCollection processes the
			// new text.
			if (Strings != null)
				stringList.AddRange(Strings);
			StringUtils.AssignStringCollection(stringList, Translator.GetString(b, s), false);
			
			// The setter calls Update; base.DataAdded then rewinds the stream and raises the
			// event.
			Strings = stringList.ToArray();
			base.DataAdded(data);
		}

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:CreateBody(Expand.Net.MessageBody@)"]/*' />
		protected override void CreateBody(ref MessageBody clone)
		{
			if (clone == null)
				clone = new TextBody();
			if (clone is TextBody)
			{
				TextBody newClone = (TextBody)clone;
				// The line array is shared with the clone by reference.
				newClone.Strings = Strings;
				newClone.CharSet = CharSet;
			}
			base.CreateBody(ref clone);
		}

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="C:#ctor"]/*' />
		public TextBody()
		{
		}

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="M:Clear"]/*' />
		public override void Clear()
		{
			base.Clear();
			Strings = null;
			ContentType = "text/plain";
			// During construction there is no owner, so the charset starts as "iso-8859-1", the
			// same as the DefaultValue attribute.
			CharSet = MailMessage != null ? MailMessage.CharSet : "iso-8859-1";
		}

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="P:Strings"]/*' />
		[DefaultValue(null)]
		public string[] Strings
		{
			get { return strings; }
			set	
			{
				// Assigned and reported without comparing, unlike CharSet.
				strings = value;
				Update();
			}
		}

		/// <include file='En/TextBody.xmldoc' path='clDocs/docs/member[@name="P:CharSet"]/*' />		
		[DefaultValue("iso-8859-1")]
		public string CharSet
		{
			get { return charSet; }
			set
			{
				if (charSet != value)
				{
					charSet = value;
					Update();
				}
			}
		}
	}
}
