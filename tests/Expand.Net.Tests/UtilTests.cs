using System.IO;
using System.Text;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class UtilTests
    {
        [Fact]
        public void LoadFromStreamReportsTheUnfinishedLineAndContinuesIt()
        {
            DataStringCollection lines = new DataStringCollection();
            byte[] first = Encoding.ASCII.GetBytes("250-one\r\n250 tw");

            Assert.Equal(6, lines.LoadFromStream(new MemoryStream(first), 0, false));
            Assert.Equal(new[] { "250-one", "250 tw" }, lines.ToArray());

            Assert.Equal(0, lines.LoadFromStream(new MemoryStream(Encoding.ASCII.GetBytes("o\r\n")), 0, true));
            Assert.Equal(new[] { "250-one", "250 two" }, lines.ToArray());

            // A CR LF split between two reads still ends the line.
            Assert.Equal(2, lines.LoadFromStream(new MemoryStream(Encoding.ASCII.GetBytes("x\r")), 0, true));
            Assert.Equal(0, lines.LoadFromStream(new MemoryStream(Encoding.ASCII.GetBytes("\n")), 0, true));
            Assert.Equal("250-one\r\n250 two\r\nx", lines.ToString());

            // count limits the bytes read; the rest stays in the stream.
            MemoryStream data = new MemoryStream(Encoding.ASCII.GetBytes("a\r\n.\r\n"));
            DataStringCollection block = new DataStringCollection();
            Assert.Equal(0, block.LoadFromStream(data, 3, false));
            Assert.Equal(new[] { "a" }, block.ToArray());
        }

        [Fact]
        public void LinesKeepTheirBytesAndStringsSizeMatchesSaveToStream()
        {
            byte[] raw = new byte[] { 0x48, 0xE9, 0x0D, 0x0A, 0x2E, 0x2E, 0x78, 0x0D, 0x0A };
            DataStringCollection lines = new DataStringCollection();
            lines.LoadFromStream(new MemoryStream(raw));
            lines.SetData(1, new byte[] { 0x2E, 0x78 });
            lines.Add("end");
            lines.RemoveAt(2);

            MemoryStream saved = new MemoryStream();
            lines.SaveToStream(saved);
            Assert.Equal(new byte[] { 0x48, 0xE9, 0x0D, 0x0A, 0x2E, 0x78, 0x0D, 0x0A }, saved.ToArray());
            Assert.Equal(saved.Length, lines.StringsSize);

            lines.CharSet = "iso-8859-1";
            Assert.Equal("H\u00e9", lines[0]);
            lines[1] = "\u00e9";
            Assert.Equal(new byte[] { 0xE9 }, lines.GetData(1));
        }

        [Fact]
        public void QuotedWordsKeepEmptyQuotedWordsAndNestedParentheses()
        {
            Assert.Equal(new[] { "", "*" }, StringUtils.ExtractQuotedWords("\"\"  \"*\""));
            Assert.Equal(new[] { "john", "my secret" }, StringUtils.ExtractQuotedWords("john \"my secret\""));
            char[] open = { '"', '(' };
            char[] close = { '"', ')' };
            Assert.Equal(new[] { "1:2", "FLAGS BODY[HEADER.FIELDS (DATE)]" },
                StringUtils.ExtractQuotedWords("1:2 (FLAGS BODY[HEADER.FIELDS (DATE)])", ' ', open, close, false));
            Assert.Equal(new[] { "\"IN BOX\"", "(\\Seen)", "{12}" },
                StringUtils.ExtractQuotedWords("\"IN BOX\" (\\Seen) {12}", ' ', open, close, true));
            Assert.Equal(new[] { "a", "", "b" }, StringUtils.GetStringArray("a\r\n\rb\n"));
            Assert.Equal(-1, StringUtils.StrToInt64Def("12x", -1));
        }

        [Fact]
        public void DigestsMatchTheRfcExamples()
        {
            // RFC 1939 (APOP) and RFC 2195 (CRAM-MD5).
            Assert.Equal("c4c9334bac560ecc979e58001b3e22fb", CryptHash.MD5("<1896.697170952@dbc.mtview.ca.us>tanstaaf"));
            Assert.Equal("b913a602c7eda7a495b4e6e7334d3890",
                CryptHash.HMAC_MD5("<1896.697170952@postoffice.reston.mci.net>", "tanstaaftanstaaf"));
        }
    }
}
