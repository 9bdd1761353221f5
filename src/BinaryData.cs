using System;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace Expand.Net
{
    /// <summary>
    /// Binary data stream.
    /// </summary>
    public class BinaryData : IDisposable
    {
        /// <summary>
        /// Pointer to binary data.
        /// </summary>
        private IntPtr data = IntPtr.Zero;
        /// <summary>
        /// Size of binary data.
        /// </summary>
        private int cbData;

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryData"/> class.
        /// </summary>
        /// <param name="size">Data stream size.</param>
        public BinaryData(int size)
        {
            Allocate(size);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryData"/> class.
        /// </summary>
        public BinaryData()
        {
        }
        /// <summary>
        /// Deallocates binary data memory.
        /// </summary>
        private void Deallocate()
        {
            if (data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(data);
                data = IntPtr.Zero;
                cbData = 0;
            }
        }
        /// <summary>
        /// Allocates binary data memory for chosed size.
        /// </summary>
        /// <param name="size">Data size</param>
        public void Allocate(int size)
        {
            // Any previous block is freed first, so repeated calls do not leak; its contents are
            // lost.
            Deallocate();
            cbData = size;
            // A size below zero allocates nothing and leaves Data at IntPtr.Zero; a size of zero
            // gets a block too, so empty data copies like any other.
            if (cbData >= 0)
            {
                // AllocHGlobal memory is not zeroed and is not tracked by the garbage collector;
                // only Deallocate releases it.
                data = Marshal.AllocHGlobal(cbData);
            }
        }
        /// <summary>
        /// Reduces data size to chosed size.
        /// </summary>
        /// <param name="newSize">New data size</param>
        public void Reduce(int newSize)
        {
            // Only the recorded size changes; the block keeps its original allocation and is freed
            // whole, while conversions copy just newSize bytes.
            cbData = newSize;
        }
        /// <summary>
        /// Frees unmanaget resources.
        /// </summary>
        /// <param name="disposing">Boolean value that defined wether all managed resources should be freed-out or not.</param>
        private void Dispose(bool disposing)
        {
            // The flag is ignored: the only resource is unmanaged memory, which must be freed on
            // both the Dispose and the finalizer path.
            Deallocate();
        }
        /// <summary>
        /// Coverts a string to the binary data in ASCII encoding.
        /// </summary>
        /// <param name="src">String to convert.</param>
        public void FromString(String src)
        {
            FromString(src, "ASCII");
        }
        /// <summary>
        /// Converts a string to the binary data in chosed encoding.
        /// </summary>
        /// <param name="src">String to convert.</param>
        /// <param name="charSet">Encoding name.</param>
        public void FromString(String src, string charSet)
        {
            byte[] b = Translator.GetBytes(src, charSet);
            Allocate(b.Length);
            // Allocate runs before the copy, so Data points at a block of exactly b.Length bytes.
            Marshal.Copy(b, 0, Data, b.Length);
        }
        /// <summary>
        /// Converts a strings set to the binary data.
        /// </summary>
        /// <param name="strings">Strings set.</param>
        public void FromStrings(String[] strings)
        {
            // Lines are joined with CR LF and no trailing break: {"a", "b"} becomes "a\r\nb", 4
            // bytes in ASCII.
            FromString(string.Join(StringUtils.CrLf, strings, 0, strings.Length));
        }
        /// <summary>
        /// Converts a strings set to the binary data.
        /// </summary>
        /// <param name="strings">Strings set.</param>
        public void FromStrings(StringCollection strings)
        {
            string[] src = new string[strings.Count];
            strings.CopyTo(src, 0);
            FromStrings(src);
        }
        /// <summary>
        /// Converts a strings set to the binary data.
        /// </summary>
        /// <param name="strings">Strings set.</param>
        public void FromStrings(DataStringCollection strings)
        {
            string[] src = new string[strings.Count];
            strings.CopyTo(src, 0);
            FromStrings(src);
        }
        /// <summary>
        /// Converts a stream to the binary data.
        /// </summary>
        /// <param name="src">Data stream.</param>
        public void FromStream(System.IO.Stream src)
        {
            // Only bytes from the current position to the end are taken; a 100-byte stream at
            // position 40 gives 60 bytes. The remaining length must fit in an int.
            int size = (int)(src.Length - src.Position);
            byte[] bytes = new byte[size];
            // Read may return fewer bytes than asked for, so it is called until all have come.
            Encoder.ReadBlock(src, bytes);
            Allocate(bytes.Length);
            Marshal.Copy(bytes, 0, Data, bytes.Length);
        }
        /// <summary>
        /// Converts a binary data back to string set.
        /// </summary>
        /// <returns>Strings set</returns>
        public String[] ToStrings()
        {
            return StringUtils.GetStringArray(ToString());
        }
        /// <summary>
        /// Converts a binary data back to string set.
        /// </summary>
        /// <returns>Strings set</returns>
        public String[] ToStrings(string charSet)
        {
            return StringUtils.GetStringArray(ToString(charSet));
        }
        /// <summary>
        /// Converts a binary data back to string in ASCII encoding.
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // ASCII matches the default of FromString, so text round-trips without naming a
            // charset.
            return ToString("ASCII");
        }
        /// <summary>
        /// Converts a binary data back to string in chosed encoding.
        /// </summary>
        /// <returns>String</returns>
        public string ToString(string charSet)
        {
            // DataSize bytes are copied, so after Reduce only the reduced length is converted.
            byte[] bytes = new byte[DataSize];
            Marshal.Copy(Data, bytes, 0, bytes.Length);
            return Translator.GetString(bytes, charSet);
        }
        /// <summary>
        /// Converts a binary data to stream.
        /// </summary>
        /// <param name="dst">Data stream.</param>
        public void ToStream(System.IO.Stream dst)
        {
            byte[] bytes = new byte[DataSize];
            Marshal.Copy(Data, bytes, 0, bytes.Length);
            dst.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Binary data pointer.
        /// </summary>
        public IntPtr Data
        {
            get { return data; }
        }
        /// <summary>
        /// Size of data.
        /// </summary>
        public int DataSize
        {
            get { return cbData; }
        }
        /// <summary>
        /// Destructor.
        /// </summary>
        ~BinaryData()
        {
            Dispose(false);
        }
        /// <summary>
        /// Disposes all resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
