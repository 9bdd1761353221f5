using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using Expand.Net.CryptApi;

namespace Expand.Net
{
    /// <summary>
    /// Owns one block of native memory that CryptoAPI reads data from or writes results to.
    /// DataSize may be less than the allocated size after Reduce.
    /// </summary>
    public class CryptData : IDisposable
    {
        /// <summary>
        /// X509_ASN_ENCODING | PKCS_7_ASN_ENCODING.
        /// </summary>
        public const int ANS1_ENCODING_TYPE = 
            (int)(CertificateEncoding.X509_ASN_ENCODING | CertificateEncoding.PKCS_7_ASN_ENCODING);

        private IntPtr data;
        private int dataSize;

        private void Free()
        {
            if (this.data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.data);
                this.data = IntPtr.Zero;
            }
            this.dataSize = 0;
        }

        public CryptData()
        {
        }

        public CryptData(int size)
        {
            this.Allocate(size);
        }

        ~CryptData()
        {
            Free();
        }

        /// <summary>
        /// Replaces the block held so far with a new one of size bytes.
        /// </summary>
        public void Allocate(int size)
        {
            Free();
            this.data = Marshal.AllocHGlobal(size);
            this.dataSize = size;
        }

        /// <summary>
        /// Sets DataSize to the part of the block a call actually filled; the block keeps its size.
        /// </summary>
        public void Reduce(int size)
        {
            if (size < this.dataSize)
            {
                this.dataSize = size;
            }
        }

        /// <summary>
        /// Fills the block with the lines joined by CRLF, as ASCII, the encoding the S/MIME code
        /// reads results back with.
        /// </summary>
        public void FromStrings(ICollection lines)
        {
            string[] items = new string[lines.Count];
            lines.CopyTo(items, 0);
            byte[] bytes = Encoding.ASCII.GetBytes(String.Join(StringUtils.CrLf, items));
            this.Allocate(bytes.Length);
            Marshal.Copy(bytes, 0, this.data, bytes.Length);
        }

        public IntPtr Data
        {
            get
            {
                return data;
            }
        }

        public int DataSize
        {
            get
            {
                return dataSize;
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
