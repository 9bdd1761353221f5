/*
 * Compresses bytes written to it into gzip format on a destination stream. Construction writes a
 * 10-byte header, each Write runs the bytes through a raw Deflater and copies its output straight
 * to the destination, and Close finishes the deflate stream and appends the trailer. The CRC and
 * byte count of the uncompressed input are kept as writes arrive so the trailer can be built at
 * the end. Close must be called for the output to be a complete gzip member; reading is not
 * supported, and seeking only accepts the current end position.
 */
using System;
using System.IO;
using Expand.Net.ZLib;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Expand.Net
{
    public class GZipDeflateStream : Stream
    {
        // 压缩器
        private Deflater deflater;

        // 输入数据校验
        private Crc32 fileCrc;

        // 输入数据大小
        private long fileSize;

        // 压缩输出目标流
        private Stream destination;

        // 总写入字节数
        private long totalWritten;

        // 写Long类型数据到目标
        private void ByteArrayWriteLong(long data, byte[] buffer)
        {
            // Stores the low four bytes least significant first, as the gzip trailer needs; e.g.
            // 0x12345678 becomes 78 56 34 12, and anything above 32 bits is dropped, so the size
            // field holds the length modulo 2^32.
            buffer[0] = (byte)(data & 0x00ff);
            buffer[1] = (byte)((data / 0x100L) & 0x00ff);
            buffer[2] = (byte)((data / 0x10000L) & 0x00ff);
            buffer[3] = (byte)((data / 0x1000000L) & 0x00ff);
        }

        // 初始化流
        private void InitStream(Stream destination,
            CompressionLevel level, CompressionStrategy strategy, int flags)
        {
            // 初始文件校验值
            fileCrc = new Crc32();

            fileCrc.Reset();

            // 初始文件长度
            fileSize = 0L;

            // 初始总数
            totalWritten = 0;

            this.destination = destination;

            // The true argument asks SharpZipLib for raw deflate data with no zlib header or
            // Adler-32 trailer, because this class writes the gzip wrapper itself.
            deflater = new Deflater((int)level, true);

            // The cast maps by numeric value, so CompressionStrategy members must line up with
            // DeflateStrategy members of the same number.
            deflater.SetStrategy((DeflateStrategy)strategy);

            // 写GZip文件头
            WriteHeader(flags);
        }

        // 写GZip文件头
        private void WriteHeader(int flags)
        {
            // Bytes 4 to 9 (modification time, extra flags and OS) stay zero from the array's
            // allocation; the loop below zeroes them again.
            byte[] header = new byte[10];

            for (int i = 0; i < header.Length; i++)
            {
                header[i] = 0;
            }

            header[0] = 0x1f; // ID1
            header[1] = 0x8b; // ID2

            // Deflater.DEFLATED is the deflate method code that gzip expects in the CM byte.
            header[2] = (byte)(Deflater.DEFLATED); // CM:压缩算法
            header[3] = (byte)flags; // FLG:压缩方式

            // 写入数据
            destination.Write(header, 0, header.Length);
        }

        // 写GZip文件尾
        private void WriteTrailer()
        {
            // 完成压缩过程
            deflater.Finish();

            byte[] cmpData = new byte[16384];

            // Finish tells the deflater no more input is coming, so this loop drains its remaining
            // output in 16 KB chunks until it reports the end of the deflate stream; a zero-length
            // result before that stops the loop, and the check below turns it into an error.
            while (!deflater.IsFinished)
            {
                int read = 0;

                try
                {
                    read = deflater.Deflate(cmpData, 0, cmpData.Length);
                }
                catch (Exception ex)
                {
                    throw new ZLibError(ex.Message, ex);
                }

                if (read <= 0)
                {
                    break;
                }

                destination.Write(cmpData, 0, read);
            }

            if (!deflater.IsFinished)
            {
                throw new ZLibError("Can not deflate all input");
            }

            // 写校验值
            cmpData = new byte[4];

            // The trailer is the CRC-32 of the uncompressed input followed by its size, each four
            // bytes little-endian.
            ByteArrayWriteLong(fileCrc.Value, cmpData);

            destination.Write(cmpData, 0, cmpData.Length);

            // 写文件大小
            ByteArrayWriteLong(fileSize, cmpData);

            destination.Write(cmpData, 0, cmpData.Length);
        }

        // 构造函数
        public GZipDeflateStream(Stream destination,
            CompressionLevel level, CompressionStrategy strategy, int flags) : base()
        {
            InitStream(destination, level, strategy, flags);
        }

        // 构造函数
        public GZipDeflateStream(Stream destination) : base()
        {
            InitStream
            (
                destination,
                CompressionLevel.Default,
                CompressionStrategy.Default,
                0
            );
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return totalWritten; }
        }

        public override long Position
        {
            get
            {
                // Position always equals totalWritten, since Seek only succeeds for that value.
                return this.Seek(0, SeekOrigin.Current);
            }
            set
            {
                this.Seek(value, SeekOrigin.Begin);
            }
        }

        public override void Flush()
        {
            destination.Flush();
        }

        public override void Close()
        {
            // Writing the trailer here makes Close the step that completes the gzip member.
            WriteTrailer();

            base.Close();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long curLocation = 0;

            switch (origin)
            {
                case SeekOrigin.Begin:
                    curLocation = offset;
                    break;

                case SeekOrigin.Current:
                    curLocation = totalWritten + offset;
                    break;

                case SeekOrigin.End:
                    curLocation = totalWritten + offset;
                    break;
            }

            // Every origin is resolved to an absolute position that must land exactly on
            // totalWritten; e.g. with 500 bytes written, Seek(0, Current) and Seek(500, Begin)
            // return 500 and anything else throws.
            if (curLocation != totalWritten)
            {
                throw new ZLibError("Invalid Stream operation");
            }

            return curLocation;
        }

        public override void SetLength(long value)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count <= 0) return;
            
            // totalWritten counts uncompressed input bytes, not compressed output, so Length
            // reports the input size.
            totalWritten += count;

            deflater.SetInput(buffer, offset, count);

            byte[] cmpData = new byte[16384];

            // The deflater is drained until it asks for more input, so the caller's bytes have all
            // been taken before Write returns; output is written to the destination as each chunk
            // is produced.
            while (!deflater.IsNeedingInput)
            {
                int read = 0;

                try
                {
                    read = deflater.Deflate(cmpData, 0, cmpData.Length);
                }
                catch (Exception ex)
                {
                    throw new ZLibError(ex.Message, ex);
                }

                if (read <= 0)
                {
                    break;
                }

                destination.Write(cmpData, 0, read);
            }

            // When the deflater stops with input left, this throws before the CRC and size are
            // updated.
            if (!deflater.IsNeedingInput)
            {
                throw new ZLibError("Can not deflate all input");
            }

            // 更新源数据校验值
            fileCrc.Update(buffer, offset, count);

            // 更新源数据大小
            fileSize += count;
        }
    }
}
