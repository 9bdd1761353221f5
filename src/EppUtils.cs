namespace Expand.Net
{
    using System.IO;

    /// <summary>
    /// Class containing utilities function to work with data in Extensible Provisioning Protocol (EPP) format.
    /// See http://www.ietf.org/rfc/rfc4934.txt for technical details.
    /// </summary>
    public sealed class EppUtils
    {
        /// <summary>
        /// Represents the default TCP port for EPP connections.
        /// </summary>
        public const int DefaultEppPort = 700;

        /// <summary>
        /// Only static helpers live here, so no instance can be created.
        /// </summary>
        private EppUtils()
        {
        }

        /// <summary>
        /// Reads an <see cref="int"/> value from the specified input stream.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> containing the input data.</param>
        /// <returns>An <see cref="int"/> value read from the specified input stream.</returns>
        public static int ReadInt32(Stream stream)
        {
            byte[] buffer = new byte[4];

            // Fewer than 4 bytes throws EndOfStreamException rather than returning a partial
            // value.
            if (Encoder.ReadBlock(stream, buffer) < 4)
                throw new EndOfStreamException();
            // Big-endian, with the first byte most significant. The bytes 00 00 01 04 read as 260.
            return buffer[3] | (buffer[2] << 8) | (buffer[1] << 16) | (buffer[0] << 24);
        }

        /// <summary>
        /// Writes an <see cref="int"/> value to the specified output stream.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> into which the data will be written.</param>
        /// <param name="value">An <see cref="int"/> object that specifies the value to be written to the output stream.</param>
        public static void WriteInt32(Stream stream, int value)
        {
            byte[] buffer = new byte[4];

            // Writes the most significant byte first, so 260 becomes 00 00 01 04. This is the
            // mirror of ReadInt32.
            buffer[3] = (byte) value;
            buffer[2] = (byte) (value >> 8);
            buffer[1] = (byte) (value >> 16);
            buffer[0] = (byte) (value >> 24);

            stream.Write(buffer, 0, 4);
        }

        /// <summary>
        /// Writes a <see cref="long"/> value to the specified output stream.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> into which the data will be written.</param>
        /// <param name="value">A <see cref="long"/> object that specifies the value to be written to the output stream.</param>
        public static void WriteInt32(Stream stream, long value)
        {
            // The cast keeps only the low 32 bits, so lengths above int.MaxValue do not
            // round-trip.
            WriteInt32(stream, (int) value);
        }
    }
}
