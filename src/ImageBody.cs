/*
 * Specializes an attachment for inline images. When a file name is set, an empty ContentID gets a
 * generated unique value and an empty ContentType becomes "image/" plus the file extension.
 * Content-Disposition is written only when one was set, with no "attachment" default. After
 * parsing, the header's own Content-Type and Content-ID are restored over any generated values.
 */
using System;
using System.IO;
using System.Collections;

namespace Expand.Net
{
	/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="C:ImageBody"]/*' />
	public class ImageBody : AttachmentBody
	{
		private string GetUniqueContentID(string fileName)
		{
			return string.Format("{0}@{1}.{2:0000}", fileName, DateTime.Now.Ticks, 
				new Random().NextDouble() * 1000d);
		}
		
		/// <summary>
		/// "photo.jpeg" gives "jpeg"; a name without an extension gives an empty string.
		/// </summary>
		private string GetFileType(string fileName)
		{
			string s = Path.GetExtension(fileName);
			return StringUtils.IsEmpty(s) ? string.Empty : s[0] == '.' ? s.Substring(1) : s;
		}

		/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="M:AssignBodyHeader(Expand.Net.DataStringCollection)"]/*' />
		protected internal override void AssignBodyHeader(DataStringCollection source)
		{
			if (! StringUtils.IsEmpty(ContentType) && ! StringUtils.IsEmpty(FileName))
				HeaderFieldList.AddHeaderArrayField(source, 
					new string[] {ContentType, "name=\"" + MailMessage.EncodeField(Utils.ExtractFileName(FileName), MailMessage.CharSet, 
						MailMessage.Encoding, MailMessage.CharsPerLine) + "\""}, "Content-Type", ";");
			else if (! StringUtils.IsEmpty(ContentType))
				HeaderFieldList.AddHeaderField(source, "Content-Type", ContentType);
			HeaderFieldList.AddHeaderField(source, 
				"Content-Transfer-Encoding", MailMessage.EncodingMap[(int)Encoding]);
			// Unlike AttachmentBody, an empty ContentDisposition leaves the field out instead of
			// writing "attachment".
			if (! StringUtils.IsEmpty(ContentDisposition) && ! StringUtils.IsEmpty(FileName))
				HeaderFieldList.AddHeaderArrayField(source, 
					new string[] {ContentDisposition, "filename=\"" + MailMessage.EncodeField(Utils.ExtractFileName(FileName), MailMessage.CharSet, 
						MailMessage.Encoding, MailMessage.CharsPerLine) + "\""}, 
					"Content-Disposition", ";");
			else if (! StringUtils.IsEmpty(ContentDisposition))
				HeaderFieldList.AddHeaderField(source, 
					"Content-Disposition", ContentDisposition);
			if (! StringUtils.IsEmpty(ContentID))
				HeaderFieldList.AddHeaderField(source, "Content-ID", 
					"<" + MailMessage.EncodeField(ContentID, MailMessage.CharSet, 
					MailMessage.Encoding, MailMessage.CharsPerLine) + ">");
			if (ExtraFields != null)
				source.AddRange(ExtraFields);
		}
	
		/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="M:ParseBodyHeader(System.Int32,System.Collections.IList,Expand.Net.HeaderFieldList)"]/*' />
		protected internal override void ParseBodyHeader(int bodyPos, IList source, HeaderFieldList fieldList)
		{
			base.ParseBodyHeader(bodyPos, source, fieldList);
			string s = HeaderFieldList.GetHeaderFieldValue(source, fieldList, "Content-Type");
			// A Content-Type name parameter, when given, replaces the file name the base found.
			string name = FileUtils.NormalizeWin32Path(MailMessage.DecodeField(HeaderFieldList.GetHeaderFieldValueItem(s, "name="), MailMessage.CharSet), MailMessage.DefaultFileNameChar);
			if (! StringUtils.IsEmpty(name))
				FileName = name;
			// Re-read after the FileName assignments above, because SetFileName fills an empty
			// ContentType and ContentID with generated values; these two lines put the header's
			// values back.
			ContentType = HeaderFieldList.GetHeaderFieldValueItem(s, string.Empty);
			ContentID = GetBodyContentID(source, fieldList);
		}
		
		/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="M:SetFileName(System.String)"]/*' />
		protected override void SetFileName(string fileName)
		{
			base.SetFileName(fileName);
			// Only a non-empty name triggers generation; for "photo.jpeg" with no ID and no type,
			// a unique ID and ContentType "image/jpeg" are set.
			if (! StringUtils.IsEmpty(FileName) && StringUtils.IsEmpty(ContentID))
				ContentID = GetUniqueContentID(Utils.ExtractFileName(FileName));
			if (! StringUtils.IsEmpty(FileName) && StringUtils.IsEmpty(ContentType))
				ContentType = "image/" + GetFileType(FileName);
		}

		/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="M:CreateBody(Expand.Net.MessageBody@)"]/*' />
		protected override void CreateBody(ref MessageBody clone)
		{
			// Makes sure the clone is an ImageBody before AttachmentBody copies FileName and
			// ContentID into it.
			if (clone == null)
				clone = new ImageBody();
			base.CreateBody(ref clone);
		}

		/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="C:#ctor"]/*' />
		public ImageBody()
		{
		}

		/// <include file='En/ImageBody.xmldoc' path='clDocs/docs/member[@name="M:Clear"]/*' />
		public override void Clear()
		{
			base.Clear();
			// Emptied so that the next FileName can derive an "image/" type; images default to
			// Base64.
			ContentType = string.Empty;
			Encoding = EncodeMethod.Base64;
		}
	}
}
