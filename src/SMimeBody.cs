using System;
using System.IO;
using System.ComponentModel;
using System.Collections;

namespace Expand.Net
{
	/// <summary>
    /// Represent a S/MIME message mime body.
	/// </summary>
	[DesignTimeVisible(false)]
	public class SMimeBody : MessageBody
	{
        private string[] source;

		private string boundary;

        protected internal override void AssignBodyHeader(DataStringCollection source)
        {
            // A raw header, when present, is emitted verbatim and replaces the generated
            // Content-Type and extra fields.
            if(this.Header != null) source.AddRange(this.Header);
			
			if(this.Header != null && this.Header.Length > 0) return;

			// Content-Type is generated only when both a content type and a boundary are set.
			// Otherwise only the extra fields are written.
			if(!StringUtils.IsEmpty(this.ContentType) && !StringUtils.IsEmpty(this.Boundary))
			{
				HeaderFieldList.AddHeaderArrayField(
					source,
					new string[]{ this.ContentType,"boundary=\"" + this.Boundary + "\""},
					"Content-Type",
					";");
			}

			if(this.ExtraFields != null) source.AddRange(this.ExtraFields);
        }

        protected internal override void ParseBodyHeader(int bodyPos,IList source,HeaderFieldList fieldList)
		{
			// The base parse runs first, so the boundary read here overrides anything it set from
			// the header.
			base.ParseBodyHeader(bodyPos,source,fieldList);

            // Get boundary string if available

            string contentType = HeaderFieldList.GetHeaderFieldValue(source,fieldList,"Content-Type");
            
            // When there is no boundary item, the boundary is set from whatever the lookup returns
            // for a missing item.
            this.Boundary = HeaderFieldList.GetHeaderFieldValueItem(contentType,"boundary=");
		}

		/// <summary>
		/// Gets message body source stream.
		/// </summary>
		/// <returns>Returns body source stream.</returns>
		protected override Stream GetSourceStream()
		{          
			MemoryStream ms = new MemoryStream();

			// Source lines are joined into one string. The trailing CRLF is then dropped so that
			// the body does not end with an extra line break.
			string src = StringUtils.GetStringsAsString(this.Source);
            // The text is written as ASCII, so any non-ASCII character is replaced and does not
            // round-trip.
            byte[] srcBytes = System.Text.Encoding.ASCII.GetBytes(src);
			int srcLength = srcBytes.Length;

			// The CRLF is trimmed only when the text is longer than two bytes. A source of exactly
			// "\r\n" or shorter is written whole.
			if(srcLength - StringUtils.CrLf.Length > 0)
			{
				srcLength -= StringUtils.CrLf.Length;
			}

			ms.Write(srcBytes,0,srcLength);

			// The position is rewound so that callers read from the start.
			ms.Position = 0;

			return ms;
		}

		/// <summary>
		/// Gets body destination stream.
		/// </summary>
		/// <returns>Returns body destination stream.</returns>
		protected override Stream GetDestinationStream()
		{
			return new MemoryStream();
		}

		/// <summary>
		/// Called before body data is added.
		/// </summary>
		/// <param name="data">Body data.</param>
		protected override void BeforeDataAdded(Stream data)
		{
			// No header must exist in ASN.1
		}

		/// <summary>
		/// Called after body data is added.
		/// </summary>
		/// <param name="data">Body data.</param>
		protected override void DataAdded(Stream data)
		{
			// The position is rewound first because the stream may arrive positioned at its end
			// after being written.
			data.Position = 0;

			byte[] buffer = new byte[data.Length];
			data.Read(buffer,0,(int)data.Length);

			// The bytes are decoded as ASCII text and split into lines. Setting Source triggers
			// Update.
			this.Source = StringUtils.GetStringArray(System.Text.Encoding.ASCII.GetString(buffer,0,buffer.Length));

			base.DataAdded(data);
		}

        /// <summary>
		/// Encodes specified data.
		/// </summary>
		/// <param name="source">Input data.</param>
		/// <param name="destination">Output data.</param>
		protected override void EncodeData(Stream source,Stream destination)
		{
			// Data is copied unchanged in both directions, because this body performs no transfer
			// encoding of its own.
			StreamUtils.Copy(source,destination,source.Length);
		}

		/// <summary>
		/// Decodes specified data.
		/// </summary>
		/// <param name="source">Input data.</param>
		/// <param name="destination">Output data.</param>
		protected override void DecodeData(Stream source,Stream destination)
		{
			StreamUtils.Copy(source,destination,source.Length);
		}

        /// <summary>
		/// Initiaizes a new instance of the <b>SMimeBody</b> class.
		/// </summary>
		public SMimeBody()
		{
        }

		/// <summary>
		/// Clears body data.
		/// </summary>
		public override void Clear()
		{
			base.Clear();

			this.Source = null;
			this.Boundary = string.Empty;
		}

		/// <summary>
		/// Gets or sets message body mime header source strings.
		/// </summary>
		[DefaultValue(null)]
		public string[] Header
		{
			get{ return this.RawHeader.ToArray(); }
			set
			{
				this.RawHeader.Clear();
				if(value != null) this.RawHeader.AddRange(value);
				
				this.Update();
			}
		}

		/// <summary>
        /// Gets or sets body source strings which will be sent.
		/// </summary>
		[DefaultValue(null)]
        public string[] Source
        {
            get{ return this.source; }
            set
            {
				this.source = value;
				this.Update();
            }
        }

		/// <summary>
		/// Gets or sets a value indicating Boundary="" property value.
		/// </summary>
		[DefaultValue("")]
		public string Boundary
        {
			get{ return this.boundary; }
            set
            {   
				if(this.boundary != value)
				{
					this.boundary = value;
					this.Update();
				}
            }
		}
    }
}
