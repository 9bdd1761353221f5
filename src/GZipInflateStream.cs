/*
 * Decompresses gzip data pushed into it through Write and writes the inflated bytes to a
 * destination stream. Each Write moves through three phases tracked by isContent and isTrailer:
 * the header is buffered in rawData until complete and then skipped, the compressed body is fed to
 * a raw Inflater whose output is checksummed and counted, and the 8-byte trailer is buffered and
 * checked against that CRC and size. Input may be split anywhere, since each phase keeps its
 * partial state between calls, and bytes after a trailer are handled as the start of another
 * concatenated member. Reading is not supported and seeking only accepts the current total.
 */
using Expand.Net.ZLib;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System;
using System.IO;

namespace Expand.Net
{
    /// <summary>
    /// GZipInflateStream 总结:
    /// 写入GZip压缩数据，解压后输出到目标流
    /// </summary>

    public class GZipInflateStream : Stream
    {
        // 解压缩器
        private Inflater inflater;

        // 解压目标流
        private Stream destination;

        // 解压缩文件校验器
        private Crc32 fileCrc;

        // 解压缩文件大小
        private long fileSize;

        // 原始数据
        private Stream rawData;

        // 是否写入文件内容
        private bool isContent;

        // 是否写入文件终结符
        private bool isTrailer;

        // 总写入字节数
        private long totalWritten;

        /// <summary>
        /// Back to expecting a gzip header, so the bytes that follow are read as a new member;
        /// totalWritten is kept.
        /// </summary>
        private void InitStream()
        {
            inflater.Reset();

            fileCrc.Reset();

            fileSize = 0;

            rawData.SetLength(0);

            rawData.Position = 0;

            isContent = false;

            isTrailer = false;
        }

        private bool WriteHeader(byte[] buffer, int startFrom, int count, ref int offset)
        {
            // offset is relative to startFrom in this call's buffer and only carries a result once
            // the header is complete.
            offset = 0;

            // 把解压内容添加到尾部
            rawData.Seek(0, SeekOrigin.End);

            // The whole buffer is appended and parsing restarts from the first buffered byte, so a
            // header split across several writes is read again in full each time until it is
            // complete.
            rawData.Write(buffer, startFrom, count);

            // 重新定位到头部
            rawData.Position = 0;

            // 校验长度
            if (rawData.Length < 10) return false;

            // ID1 and ID2 mark gzip data; CM is skipped.
            if (rawData.ReadByte() != 0x1f || rawData.ReadByte() != 0x8b)
            {
                throw new ZLibError("Uncompressing error - not in gzip format");
            }

            // Skips CM; after FLG is read, the next seek skips the six bytes of modification time,
            // extra flags and OS.
            rawData.Seek(1, SeekOrigin.Current);

            byte flg = (byte)rawData.ReadByte();

            rawData.Seek(6, SeekOrigin.Current);

            // 读取可选数据区
            if ((flg & 4) == 4)
            {
                // FEXTRA: a two-byte little-endian length XLEN follows, and the field is skipped
                // only once all XLEN bytes are buffered; e.g. bytes 06 00 mean six bytes to skip.
                if (rawData.Length - rawData.Position < 2) return false;

                byte[] xlen = new byte[2];

                rawData.Read(xlen, 0, 2);

                if (rawData.Length - rawData.Position < (xlen[0] + xlen[1] * 256))
                    return false;

                rawData.Seek(xlen[0] + xlen[1] * 256, SeekOrigin.Current);
            }

            // 读取原始文件名
            if ((flg & 8) == 8)
            {
                // FNAME here and FCOMMENT below are zero-terminated; running out of buffered bytes
                // before the terminator leaves the header incomplete.
                int value = 0;

                do
                {
                    if ((value = rawData.ReadByte()) == -1) return false;

                } while (value != 0);
            }

            // 读取文件注释
            if ((flg & 16) == 16)
            {
                int value = 0;

                do
                {
                    if ((value = rawData.ReadByte()) == -1) return false;

                } while (value != 0);
            }

            // 读取文件头校验
            if ((flg & 2) == 2)
            {
                // FHCRC: the two-byte header CRC is skipped without being checked.
                if (rawData.Length - rawData.Position < 2) return false;

                rawData.Seek(2, SeekOrigin.Current);
            }

            // 重定向数据位置
            offset = (int)(rawData.Position - rawData.Length + count);

            // 头校验完成则清空缓冲区
            rawData.SetLength(0);

            rawData.Position = 0;

            // offset now points at the first compressed byte in this call's buffer, because the
            // unparsed tail of rawData came from this buffer's end; e.g. 6 bytes buffered earlier
            // plus a 10-byte write give length 16, and a header ending at position 10 gives offset
            // 10 - 16 + 10 = 4. rawData is left empty for WriteTrailer.
            return true;
        }

        private bool WriteData(byte[] buffer, int startFrom, int count, ref int offset)
        {
            // Nothing is left for the inflater when the header used the whole buffer.
            if (offset >= count) return false;

            inflater.SetInput(buffer, startFrom + offset, count - offset);

            byte[] unCmpData = new byte[16384];

            // Inflate runs at least once: a lone byte goes straight into the inflater's bit
            // buffer, leaving it needing input before any call.
            do
            {
                int read = 0;

                try
                {
                    read = inflater.Inflate(unCmpData, 0, unCmpData.Length);
                }
                catch (Exception ex)
                {
                    throw new ZLibError(ex.Message, ex);
                }

                // Every inflated chunk goes to the destination and into the CRC and size that
                // WriteTrailer checks later.
                if (read > 0)
                {
                    // 写入解压数据
                    destination.Write(unCmpData, 0, read);

                    // 更新校验值
                    fileCrc.Update(unCmpData, 0, read);

                    // 更新文件大小
                    fileSize += read;
                }

                if (inflater.IsNeedingDictionary)
                {
                    throw new ZLibError("Need a dictionary");
                }
            } while (
                inflater.RemainingInput > 0 &&
                !inflater.IsNeedingInput &&
                !inflater.IsFinished);

            // 重定向数据位置
            offset = count - inflater.RemainingInput;

            // offset was set past the bytes the inflater took, so when the deflate stream ends
            // mid-buffer the remaining bytes, starting with the trailer, are left for
            // WriteTrailer; e.g. count 100 with 8 bytes unread gives offset 92.
            return inflater.IsFinished;
        }

        /// <summary>
        /// CRC-32 then ISIZE, 4 bytes each, little-endian; buffered across writes until 8 bytes are
        /// present. offset ends past the trailer bytes taken.
        /// </summary>
        private bool WriteTrailer(byte[] buffer, int startFrom, int count, ref int offset)
        {
            if (offset >= count) return false;

            // 把解压内容添加到尾部
            rawData.Seek(0, SeekOrigin.End);

            // Bytes are added only until rawData holds 8; e.g. with 3 buffered from an earlier
            // write, at most 5 more are taken and offset moves past them, leaving any further
            // bytes for the next member.
            int length = (int)Math.Min(count - offset, 8 - rawData.Length);

            rawData.Write(buffer, startFrom + offset, length);

            offset += length;

            // 重新定位到头部
            rawData.Position = 0;

            if (rawData.Length >= 8)
            {
                byte[] bytes = new byte[4];

                rawData.Read(bytes, 0, bytes.Length);

                // Both values are read little-endian; a mismatch with the CRC or byte count
                // gathered in WriteData throws.
                long crc = bytes[0] + bytes[1] * 256L + bytes[2] * 65536L + bytes[3] * 16777216L;

                rawData.Read(bytes, 0, bytes.Length);

                ulong size = (ulong)bytes[0] +
                             (ulong)bytes[1] * 256 +
                             (ulong)bytes[2] * 65536 +
                             (ulong)bytes[3] * 16777216;

                if (crc != fileCrc.Value)
                {
                    throw new ZLibError("Uncompressing error - invalid crc");
                }

                if (size != (ulong)fileSize)
                {
                    throw new ZLibError("Uncompressing error - invalid data size");
                }

                return true;
            }

            return false;
        }

        // 构造函数 - 用指定的输出流构造GZipInflateStream
        public GZipInflateStream(Stream destination) : base()
        {
            this.destination = destination;

            rawData = new MemoryStream();

            // true selects raw deflate input with no zlib header, since the gzip header has
            // already been skipped by the time data reaches the inflater.
            inflater = new Inflater(true);

            fileCrc = new Crc32();

            // InitStream uses the inflater, CRC and buffer created above, so it must come after
            // them.
            InitStream();

            totalWritten = 0;
        }

        // 关闭当前流
        public override void Close()
        {
            base.Close();

            // The internal header and trailer buffer is closed after the base stream.
            rawData.Close();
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

        // 清理当前流的所有缓冲区，并将数据写入目标流
        public override void Flush()
        {
            destination.Flush();
        }

        // 设置当前流中的位置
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

            // Any origin must resolve exactly to totalWritten; e.g. with 300 bytes written, only
            // Seek(300, Begin) or a zero offset from Current or End succeeds.
            if (curLocation != totalWritten)
            {
                throw new ZLibError("Invalid Stream operation");
            }

            return curLocation;
        }

        // 设置当前流的长度
        public override void SetLength(long value)
        {
        }

        // 读取流
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Always returns 0, matching CanRead being false.
            return 0;
        }

        // 把指定的字符块写入流
        public override void Write(byte[] buffer, int offset, int count)
        {
            // totalWritten counts compressed bytes accepted, not inflated output, so Length and
            // Position report input consumed.
            totalWritten += count;

            // The caller's offset is kept in startFrom and offset is reused as a position relative
            // to it, which each phase advances.
            int startFrom = offset;

            offset = 0;

            // While the header is incomplete the bytes stay buffered and the call returns with
            // nothing inflated.
            if (!isContent)
            {
                // 头部不完整
                if (!WriteHeader(buffer, startFrom, count, ref offset)) return;

                // 数据内容
                isContent = true;
            }

            // WriteData returns true once the deflate stream ends, which moves the same call on to
            // the trailer.
            if (!isTrailer)
            {
                // 数据内容不完整
                isTrailer = WriteData(buffer, startFrom, count, ref offset);
            }

            if (isTrailer)
            {
                // 尾部不完整
                if (!WriteTrailer(buffer, startFrom, count, ref offset)) return;

                // 初始化
                InitStream();

                // Bytes after the trailer begin the next member; they are already counted.
                if (offset < count)
                {
                    // The leftover bytes are removed from totalWritten first because the recursive
                    // Write adds them again; e.g. count 100 with offset 60 subtracts 40, and the
                    // call re-adds 40.
                    totalWritten -= count - offset;

                    // Each recursive call handles one more concatenated member, starting from a
                    // fresh header.
                    Write(buffer, startFrom + offset, count - offset);
                }
            }
        }
    }
}
