/*
 * Checks the library's gzip writer and reader against the system gzip program in both directions,
 * through the file methods and through push-style streams. Sample builds a reproducible input and
 * RunGzip pipes bytes through the external process. Each test instance works in its own temporary
 * directory, which the constructor creates and Dispose removes. Further tests feed an inflate
 * stream one byte at a time and across joined gzip members, expect ZLibError for non-gzip input,
 * and compare Adler32 fed as a block with Adler32 fed byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Expand.Net;
using Expand.Net.ZLib;
using Xunit;

namespace Expand.Net.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh directory, and
    /// Dispose deletes it with whatever the test wrote into it.
    /// </summary>
    public class GZipTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no dashes, so tests running in parallel never
        /// share a folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "gziptests-" + Guid.NewGuid().ToString("N"));

        public GZipTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Passing true deletes the contents recursively; without it, Delete throws on the
            // non-empty directory.
            Directory.Delete(dir, true);
        }

        // Text that compresses well, followed by bytes that do not, over several 8 KB batches.
        static byte[] Sample(int textLines, int randomBytes)
        {
            MemoryStream data = new MemoryStream();
            // StringBuilder.Insert with a count repeats the line textLines times. The line is 30
            // bytes, so 2000 lines give 60000 bytes of text.
            byte[] text = Encoding.ASCII.GetBytes(new StringBuilder().Insert(0, "Line of sample text for gzip.\n", textLines).ToString());
            data.Write(text, 0, text.Length);
            byte[] noise = new byte[randomBytes];
            // A fixed seed gives the same noise on every run, so a failing case can be reproduced.
            new Random(16).NextBytes(noise);
            data.Write(noise, 0, noise.Length);
            // Example: Sample(2000, 30000) returns 90000 bytes, text first and then noise.
            return data.ToArray();
        }

        // Runs the system gzip program with input on stdin and returns its stdout.
        static byte[] RunGzip(string args, byte[] input)
        {
            ProcessStartInfo info = new ProcessStartInfo("gzip", args);
            // Redirecting the standard streams requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process gzip = Process.Start(info))
            {
                // Input is written on its own task while stdout is copied at the same time;
                // writing everything first could block once gzip filled its output pipe. Closing
                // stdin signals end of input, which gzip waits for before it finishes.
                Task writer = Task.Run(() => { gzip.StandardInput.BaseStream.Write(input, 0, input.Length); gzip.StandardInput.Close(); });
                MemoryStream output = new MemoryStream();
                Task reader = gzip.StandardOutput.BaseStream.CopyToAsync(output);
                // The tasks and the process each get 60 seconds; a timeout fails with the gzip
                // arguments in the message instead of hanging the run.
                Assert.True(Task.WaitAll(new[] { writer, reader }, 60000) && gzip.WaitForExit(60000), "gzip " + args);
                Assert.Equal(0, gzip.ExitCode);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Each case pairs a library level with the gzip level flag used to produce the data for
        /// the reverse direction.
        /// </summary>
        [Theory]
        [InlineData(CompressionLevel.Default, "-6")]
        [InlineData(CompressionLevel.NoCompression, "-1")]
        [InlineData(CompressionLevel.BestSpeed, "-1")]
        [InlineData(CompressionLevel.BestCompression, "-9")]
        public void FilesAndStreamsRoundTripWithTheGzipProgram(CompressionLevel level, string gzipLevel)
        {
            byte[] data = Sample(2000, 30000);
            string plain = Path.Combine(dir, "plain.txt"), packed = Path.Combine(dir, "plain.txt.gz"), restored = Path.Combine(dir, "restored.txt");
            File.WriteAllBytes(plain, data);

            GZip gzip = new GZip();
            gzip.CompressionLevel = level;
            List<GZipProgressEventArgs> progress = new List<GZipProgressEventArgs>();
            gzip.Progress += (sender, e) => progress.Add(e);

            gzip.Compress(plain, packed);
            // "-d -c" decompresses to stdout, so the returned bytes are the restored data,
            // compared in full with the input.
            Assert.Equal(data, RunGzip("-d -c", File.ReadAllBytes(packed)));
            Assert.True(progress.Count > 1);
            // After Compress, the last event reports the uncompressed size both as bytes processed
            // and as the total.
            Assert.Equal(data.Length, progress[progress.Count - 1].BytesProceed);
            Assert.Equal(data.Length, progress[progress.Count - 1].TotalBytes);

            // The gzip program stores the file name in the header (FNAME), which the reader skips.
            byte[] byProgram = RunGzip(gzipLevel + " -c --name", data);
            File.WriteAllBytes(packed, byProgram);
            // Clearing the list makes the last-event check below apply only to Uncompress.
            progress.Clear();
            gzip.Uncompress(packed, restored);
            Assert.Equal(data, File.ReadAllBytes(restored));
            // On Uncompress, BytesProceed ends at the compressed file's length rather than the
            // restored size.
            Assert.Equal(byProgram.Length, progress[progress.Count - 1].BytesProceed);

            // Streams: uneven writes, and a strategy other than the default.
            MemoryStream compressed = new MemoryStream();
            // The stream is disposed before compressed is read, so the check below relies on
            // disposal writing out all remaining data and the trailer.
            using (GZipDeflateStream deflate = new GZipDeflateStream(compressed, level, CompressionStrategy.Filtered, 0))
            {
                // 7777 does not divide 90000: eleven writes of 7777 bytes (85547) are followed by
                // one of 4453.
                for (int pos = 0; pos < data.Length; pos += 7777)
                    deflate.Write(data, pos, Math.Min(7777, data.Length - pos));
            }
            Assert.Equal(data, RunGzip("-d -c", compressed.ToArray()));

            MemoryStream uncompressed = new MemoryStream();
            // The inflate stream takes compressed bytes through Write and writes the restored
            // bytes into uncompressed.
            using (GZipInflateStream inflate = new GZipInflateStream(uncompressed))
            {
                // 3001-byte chunks split the header, the blocks and the trailer at arbitrary
                // points.
                for (int pos = 0; pos < byProgram.Length; pos += 3001)
                    inflate.Write(byProgram, pos, Math.Min(3001, byProgram.Length - pos));
            }
            Assert.Equal(data, uncompressed.ToArray());
        }

        [Fact]
        public void InflateStreamFedOneByteAtATimeRestoresTheData()
        {
            byte[] data = Sample(100, 2000);
            byte[] packed = RunGzip("-c", data);
            MemoryStream uncompressed = new MemoryStream();
            using (GZipInflateStream inflate = new GZipInflateStream(uncompressed))
            {
                // With one byte per call, every header field and every trailer byte arrives on its
                // own.
                foreach (byte b in packed)
                    inflate.WriteByte(b);
            }
            Assert.Equal(data, uncompressed.ToArray());
        }

        [Fact]
        public void InflateStreamRestoresEveryMemberOfJoinedGzipData()
        {
            // Two members back to back, as `cat a.gz b.gz` makes, written byte by byte, in odd-sized
            // writes and in one write that holds the first trailer and the second header.
            byte[] first = Sample(100, 500), second = Sample(300, 0);
            // Starts empty; each pass appends one separately compressed member.
            byte[] packed = new byte[0];
            foreach (byte[] part in new[] { first, second })
                packed = packed.Concat(RunGzip("-c", part)).ToArray();
            // With size equal to packed.Length, the inner loop runs once with the whole input.
            foreach (int size in new[] { 1, 7, packed.Length })
            {
                MemoryStream uncompressed = new MemoryStream();
                using (GZipInflateStream inflate = new GZipInflateStream(uncompressed))
                {
                    for (int pos = 0; pos < packed.Length; pos += size)
                        inflate.Write(packed, pos, Math.Min(size, packed.Length - pos));
                }
                // The output must hold both members' data in order, not only the first member's.
                Assert.Equal(first.Concat(second).ToArray(), uncompressed.ToArray());
            }
        }

        [Fact]
        public void UncompressingAFileThatIsNotGzipRaisesZLibError()
        {
            string plain = Path.Combine(dir, "plain.txt");
            // Text lines with no noise start with 'L', never with the gzip magic bytes 0x1f 0x8b.
            File.WriteAllBytes(plain, Sample(100, 0));
            Assert.Throws<ZLibError>(() => new GZip().Uncompress(plain, Path.Combine(dir, "out.txt")));
        }

        [Fact]
        public void Adler32MatchesTheZlibChecksum()
        {
            // The Adler-32 of "Wikipedia", fed as one block and byte by byte.
            Adler32 whole = new Adler32();
            whole.Update(Encoding.ASCII.GetBytes("Wikipedia"));
            Assert.Equal(0x11E60398L, whole.Value);
            Adler32 bytes = new Adler32();
            foreach (byte b in Encoding.ASCII.GetBytes("Wikipedia"))
                bytes.Update(b);
            // Byte-by-byte updates must reach the same value as a single update with the whole
            // block.
            Assert.Equal(whole.Value, bytes.Value);
        }
    }
}
