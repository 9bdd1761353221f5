using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Expand.Net
{
	/// <summary>
	/// Represent a S/MIME message enveloped data attachment body.
	/// </summary>
	[DesignTimeVisible(false)]
	public class EnvelopedBody : AttachmentBody
	{
        /// <summary>
        /// The CryptData is owned by this body and is disposed when it is replaced or when the body
        /// is disposed.
        /// </summary>
        private CryptData data;
		
        private void DisposeData()
		{
            if(this.data != null)
            {
				this.data.Dispose();
				this.data = null;
            }
		}

        /// <summary> 
		/// Cleans up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing) this.DisposeData();

			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets body source stream.
		/// </summary>
		/// <returns>Returns body source data stream.</returns>
		protected override Stream GetSourceStream()
		{          
			MemoryStream ms = new MemoryStream();
            
            // Copies DataSize bytes from the native buffer. This assumes Data has been allocated
            // and that DataSize matches the buffer.
            byte[] buffer = new byte[this.Data.DataSize];
            Marshal.Copy(this.Data.Data,buffer,0,this.Data.DataSize);

            ms.Write(buffer,0,buffer.Length);

			ms.Position = 0;

			return ms;
		}

		/// <summary>
		/// Gets body destination data stream.
		/// </summary>
		/// <returns>Returns body destination data stream.</returns>
		protected override Stream GetDestinationStream()
		{
			return new MemoryStream();
		}

		/// <summary>
		/// Called after body data is added.
		/// </summary>
		/// <param name="data">Body data.</param>
		protected override void DataAdded(Stream data)
		{
            // The native buffer is sized to the stream length first, so the copy below fills
            // exactly DataSize bytes.
            this.Data.Allocate((int)data.Length);

			byte[] buffer = new byte[data.Length];

			data.Position = 0;
			data.Read(buffer,0,(int)data.Length);
            Marshal.Copy(buffer,0,this.Data.Data,this.Data.DataSize);

			base.DataAdded(data);
		}

		/// <summary>
		/// Create body data buffers.
		/// </summary>
		protected override void Init()
		{
			base.Init();

            // A fresh CryptData is created during Init, so Data is never null before the first
            // assignment.
            this.data = new CryptData();
        }

		/// <summary>
		/// Initiaizes a new instance of the <b>EnvelopedBody</b> class.
		/// </summary>
		public EnvelopedBody()
		{
		}

        /// <summary>
        /// Clears body data.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            // Clear resets the attachment defaults to a PKCS #7 signature file sent as Base64.
            this.FileName = "smime.p7s";
            this.ContentType = "application/x-pkcs7-signature";
            this.Encoding = EncodeMethod.Base64;
        }

		/// <summary> 
		/// Gets or sets body data.
		/// </summary>
        public CryptData Data
		{
			get{ return this.data; }
			set
			{ 
				// The previous data is disposed before the new value is stored. Assigning the same
				// instance that is already set changes nothing.
				if (this.data != value)
				{
					this.DisposeData();
					this.data = value;
					this.Update();
				}
			}
        }
	}
}
