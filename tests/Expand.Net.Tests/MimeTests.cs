/*
 * Round-trips MIME messages through MailMessage. Each test either builds a message and writes it
 * with SaveMessage into a DataStringCollection of lines, or writes such lines by hand. It then
 * reads them back with LoadMessage into a fresh MailMessage and asserts the headers, the body tree
 * and the decoded bytes. Attachment content leaves the parser only through the SaveAttachment
 * event, so Load collects it into memory streams keyed by file name. Other tests call BinaryData,
 * the Encoder codecs and MailMessage.MailTimeToDateTime directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class MimeTests
    {
        private static byte[] Binary(int size, int seed)
        {
            // The seed makes each call return the same bytes for the same seed, so a failing
            // comparison can be reproduced; distinct seeds keep the pdf, png and blob contents
            // apart.
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        private static DataStringCollection Lines(params string[] lines)
        {
            DataStringCollection result = new DataStringCollection();
            result.AddRange(lines);
            return result;
        }

        // Parses source and returns the attachments that reached SaveAttachment, by file name.
        private static Dictionary<string, MemoryStream> Load(MailMessage message, DataStringCollection source)
        {
            // Each SaveAttachment call gets a new MemoryStream, which is handed back as e.Stream
            // for the parser to write into and also stored under e.FileName. The indexer
            // assignment means a repeated file name overwrites the earlier entry rather than
            // throwing. The handler must be attached before LoadMessage runs.
            Dictionary<string, MemoryStream> saved = new Dictionary<string, MemoryStream>();
            message.SaveAttachment += delegate(object sender, GetBodyStreamEventArgs e)
            {
                e.Stream = saved[e.FileName] = new MemoryStream();
            };
            message.LoadMessage(source);
            return saved;
        }

        /// <summary>
        /// The first top-level body is a multipart/alternative holding text and HTML. It is
        /// followed by a binary attachment, an inline image referenced by cid and a UTF-8 text
        /// attachment, and every header and attachment byte must survive the round trip.
        /// </summary>
        [Fact]
        public void MessageWithTextHtmlAttachmentAndInlineImageRoundTrips()
        {
            // A unique directory keeps this run's source files apart, and the finally block
            // deletes it even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), "mime-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                byte[] pdf = Binary(5000, 1);
                byte[] png = Binary(700, 2);
                // Non-ASCII bytes and a final CRLF make the byte-exact check at the end also prove
                // that the trailing line break survives encoding.
                byte[] notes = Encoding.UTF8.GetBytes("Grüße,\r\nthe last line ends with a line break\r\n");
                File.WriteAllBytes(Path.Combine(dir, "report.pdf"), pdf);
                File.WriteAllBytes(Path.Combine(dir, "logo.png"), png);
                File.WriteAllBytes(Path.Combine(dir, "notes.txt"), notes);

                DataStringCollection source = new DataStringCollection();
                using (MailMessage message = new MailMessage())
                {
                    message.CharSet = "utf-8";
                    message.From = new EmailAddressItem("Jörg Müller", "joerg@example.com");
                    message.ToList.Add(new EmailAddressItem("\"Doe, John\" <john@example.com>"));
                    message.ToList.Add(new EmailAddressItem("ann@example.com"));
                    message.CcList.EmailAddresses = "Bob <bob@example.com>";
                    message.Subject = "Grüße aus Köln, a rather long subject that needs more than one encoded word";
                    message.MessageID = "<1@example.com>";
                    message.Priority = MessagePriority.High;
                    MultipartBody alternative = message.Bodies.AddMultipart();
                    alternative.ContentType = "multipart/alternative";
                    alternative.Bodies.AddText("Hallo Jörg,\r\n\r\nsee the report.\r\n");
                    alternative.Bodies.AddHtml("<p>Hallo J&ouml;rg, <img src=\"cid:logo\"></p>");
                    message.Bodies.AddAttachment(Path.Combine(dir, "report.pdf"));
                    ImageBody image = message.Bodies.AddImage(Path.Combine(dir, "logo.png"));
                    image.ContentID = "logo";
                    message.Bodies.AddAttachment(Path.Combine(dir, "notes.txt"));
                    message.SaveMessage(source);
                }
                // 998 characters is the RFC 5322 line limit excluding CRLF, so folded headers and
                // wrapped encoded bodies must all stay under it.
                Assert.All(source.Cast<string>(), line => Assert.True(line.Length <= 998));

                using (MailMessage message = new MailMessage())
                {
                    Dictionary<string, MemoryStream> saved = Load(message, source);

                    Assert.Equal("Jörg Müller", message.From.Name);
                    Assert.Equal("joerg@example.com", message.From.Email);
                    Assert.Equal("\"Doe, John\" <john@example.com>, ann@example.com", message.ToList.EmailAddresses);
                    Assert.Equal("bob@example.com", message.CcList[0].Email);
                    Assert.Equal("Grüße aus Köln, a rather long subject that needs more than one encoded word", message.Subject);
                    Assert.Equal("<1@example.com>", message.MessageID);
                    Assert.Equal(MessagePriority.High, message.Priority);
                    Assert.Equal(4, message.Bodies.Count);

                    MultipartBody alternative = Assert.IsType<MultipartBody>(message.Bodies[0]);
                    Assert.Equal("multipart/alternative", alternative.ContentType);
                    TextBody text = Assert.IsType<TextBody>(alternative.Bodies[0]);
                    // The final CRLF yields no empty last entry: "Hallo Jörg,\r\n\r\nsee the
                    // report.\r\n" reads back as three strings, the middle one empty.
                    Assert.Equal(new[] { "Hallo Jörg,", "", "see the report." }, text.Strings);
                    TextBody html = Assert.IsType<TextBody>(alternative.Bodies[1]);
                    Assert.Equal("text/html", html.ContentType);
                    Assert.Equal("<p>Hallo J&ouml;rg, <img src=\"cid:logo\"></p>", string.Join("\r\n", html.Strings));

                    AttachmentBody attachment = Assert.IsType<AttachmentBody>(message.Bodies[1]);
                    // Random bytes are expected to go out as Base64, while the mostly-ASCII notes
                    // file at index 3 is expected to use quoted-printable.
                    Assert.Equal(EncodeMethod.Base64, attachment.Encoding);
                    Assert.Equal(pdf, saved["report.pdf"].ToArray());
                    ImageBody parsedImage = Assert.IsType<ImageBody>(message.Bodies[2]);
                    Assert.Equal("logo", parsedImage.ContentID);
                    Assert.Equal(png, saved["logo.png"].ToArray());
                    Assert.Equal(EncodeMethod.QuotedPrintable, message.Bodies[3].Encoding);
                    Assert.Equal(notes, saved["notes.txt"].ToArray());
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Covers folded headers, Q and B encoded words, a preamble and epilogue around the parts,
        /// a quoted-printable part with a soft line break, and a Base64 attachment whose file name
        /// is itself an encoded word.
        /// </summary>
        [Fact]
        public void RawMessageWithEncodedWordsQuotedPrintableAndBase64Parses()
        {
            // The 20 bytes encode to 28 Base64 characters. They are split into a 16-character line
            // and a 12-character line with two trailing spaces, which the decoder must ignore.
            byte[] data = Encoding.ASCII.GetBytes("Hello, attachment!\r\n");
            DataStringCollection source = Lines(
                "Subject: =?utf-8?B?0J/RgNC40LLQtdGC?=",
                "\t=?utf-8?Q?_=D0=BC=D0=B8=D1=80?= and more",
                "From: =?iso-8859-1?Q?Andr=E9?= Dupont <andre@example.org>",
                "To: a@example.org,",
                " \"Smith, B\" <b@example.org>",
                "Date: Tue, 1 Jul 2003 10:52:37 +0200",
                "MIME-Version: 1.0",
                "Content-Type: multipart/mixed;",
                "\tboundary=\"XYZ\"",
                "",
                "This is the preamble.",
                "--XYZ",
                "Content-Type: text/plain; charset=iso-8859-1",
                "Content-Transfer-Encoding: quoted-printable",
                "X-Part: kept",
                "",
                "Caf=E9 cr=E8me, a line that is so long that it had to be broken with a soft=",
                " line break.",
                "Second line=20",
                "--XYZ",
                "Content-Type: application/octet-stream; name=\"data.txt\"",
                "Content-Transfer-Encoding: base64",
                "Content-Disposition: attachment; filename=\"=?utf-8?Q?d=C3=A4ta.txt?=\"",
                "",
                Convert.ToBase64String(data).Substring(0, 16),
                Convert.ToBase64String(data).Substring(16) + "  ",
                "--XYZ--",
                "epilogue");

            using (MailMessage message = new MailMessage())
            {
                Dictionary<string, MemoryStream> saved = Load(message, source);

                // The space between the two encoded words' texts comes from the leading underscore
                // of the Q word. The folding whitespace between adjacent encoded words is dropped.
                Assert.Equal("Привет мир and more", message.Subject);
                Assert.Equal("André Dupont", message.From.Name);
                Assert.Equal("andre@example.org", message.From.Email);
                Assert.Equal(new[] { "a@example.org", "b@example.org" }, message.ToList.Cast<EmailAddressItem>().Select(i => i.Email));
                Assert.Equal("Smith, B", message.ToList[1].Name);
                // 10:52:37 at +0200 is 08:52:37 UTC.
                Assert.Equal(new DateTime(2003, 7, 1, 8, 52, 37, DateTimeKind.Utc), message.Date.ToUniversalTime());
                Assert.Equal("XYZ", message.Boundary);

                TextBody text = Assert.IsType<TextBody>(message.Bodies[0]);
                // The trailing "=" joins the first encoded line to the next, whose leading space
                // is kept as content. =E9 and =E8 are read with the part's iso-8859-1 charset, and
                // the trailing =20 survives as a real space.
                Assert.Equal(new[] { "Café crème, a line that is so long that it had to be broken with a soft line break.", "Second line " }, text.Strings);
                Assert.Equal(new[] { "X-Part: kept" }, text.ExtraFields);
                // These are zero-based indexes into source. 12 is the part's Content-Type line
                // just after "--XYZ", and 16 is the first line after the blank line. The 3 encoded
                // lines are indexes 16 to 18, ending before the next boundary; the unknown X-Part
                // header is kept verbatim.
                Assert.Equal(12, text.RawStart);
                Assert.Equal(16, text.EncodedStart);
                Assert.Equal(3, text.EncodedLines);

                AttachmentBody attachment = Assert.IsType<AttachmentBody>(message.Bodies[1]);
                // The decoded name is also the key that SaveAttachment received.
                Assert.Equal("däta.txt", attachment.FileName);
                Assert.Equal(data, saved["däta.txt"].ToArray());
            }
        }

        /// <summary>
        /// Each part carries its name in a different place: the Content-Disposition filename, a
        /// Content-Type filename, a Content-Type name, and a Content-Description line.
        /// </summary>
        [Fact]
        public void AttachmentFileNamesAreReadAsPlainNames()
        {
            DataStringCollection source = Lines(
                "From: a@example.org",
                "MIME-Version: 1.0",
                "Content-Type: multipart/mixed; boundary=\"B\"",
                "",
                "--B",
                "Content-Type: application/pdf",
                "Content-Disposition: attachment; filename=\"C:\\Users\\ann\\report.pdf\"",
                "",
                "one",
                "--B",
                "Content-Type: application/pdf; filename=\"old/notes.pdf\"",
                "",
                "two",
                "--B",
                "Content-Type: image/png; name=\"img/logo.png\"",
                "",
                "three",
                "--B",
                "Content-Type: application/pdf",
                "Content-Description: summary.pdf",
                "",
                "four",
                "--B--");

            using (MailMessage message = new MailMessage())
            {
                Dictionary<string, MemoryStream> saved = Load(message, source);
                // Path separators and the drive colon each become an underscore rather than being
                // stripped, so "C:\Users\ann\report.pdf" turns into "C__Users_ann_report.pdf",
                // with two underscores after the C.
                Assert.Equal(new[] { "C__Users_ann_report.pdf", "old_notes.pdf", "img_logo.png", "summary.pdf" },
                    message.Bodies.Cast<AttachmentBody>().Select(b => b.FileName));
                Assert.Equal(new[] { "C__Users_ann_report.pdf", "old_notes.pdf", "img_logo.png", "summary.pdf" }, saved.Keys);
            }
        }

        /// <summary>
        /// An empty string gives size 0 and converts back to an empty string, and an empty stream
        /// copies zero bytes out.
        /// </summary>
        [Fact]
        public void EmptyBinaryDataConverts()
        {
            using (BinaryData data = new BinaryData())
            {
                data.FromString(string.Empty);
                Assert.Equal(0, data.DataSize);
                Assert.Equal(string.Empty, data.ToString());
                data.FromStream(new MemoryStream());
                MemoryStream copy = new MemoryStream();
                data.ToStream(copy);
                Assert.Equal(0, copy.Length);
            }
        }

        /// <summary>
        /// UUEncode format writes no MIME structure, so no Content- header or boundary line may
        /// appear. The attachment must instead start with a begin line carrying mode 644 and the
        /// file name.
        /// </summary>
        [Fact]
        public void UUEncodedAttachmentRoundTrips()
        {
            byte[] data = Binary(200, 3);
            DataStringCollection source = new DataStringCollection();
            using (MailMessage message = new MailMessage())
            {
                message.MessageFormat = MessageFormat.UUEncode;
                message.From.FullAddress = "a@example.org";
                message.Bodies.AddText("See the file.");
                message.Bodies.AddAttachment("blob.bin");
                // The handler supplies the attachment content as a stream over the 200 random
                // bytes and sets Handled, and the read-back compares those same bytes.
                message.LoadAttachment += delegate(object sender, GetBodyStreamEventArgs e)
                {
                    e.Stream = new MemoryStream(data);
                    e.Handled = true;
                };
                message.SaveMessage(source);
            }
            Assert.DoesNotContain(source.Cast<string>(), line => line.StartsWith("Content-") || line.StartsWith("--"));
            Assert.Contains("begin 644 blob.bin", source.Cast<string>());

            using (MailMessage message = new MailMessage())
            {
                Dictionary<string, MemoryStream> saved = Load(message, source);
                Assert.Equal(MessageFormat.UUEncode, message.MessageFormat);
                Assert.Equal(new[] { "See the file." }, ((TextBody)message.Bodies[0]).Strings);
                Assert.Equal("blob.bin", ((AttachmentBody)message.Bodies[1]).FileName);
                Assert.Equal(data, saved["blob.bin"].ToArray());
            }
        }

        /// <summary>
        /// An 8-bit body and a Bcc list are saved, then the lines get the same header edits a
        /// sender applies. The text must come back unchanged and the Bcc must be gone.
        /// </summary>
        [Fact]
        public void SingleTextMessageKeepsEightBitBytesThroughTheSmtpHeaderEdits()
        {
            DataStringCollection source = new DataStringCollection();
            using (MailMessage message = new MailMessage())
            {
                message.Encoding = EncodeMethod.E8Bit;
                message.ToList.EmailAddresses = "a@example.org";
                message.BccList.EmailAddresses = "hidden@example.org";
                message.Bodies.AddText("Crème brûlée");
                message.SaveMessage(source);
            }
            // What Smtp.SendMessage does to the data before it sends it.
            HeaderFieldList.InsertHeaderFieldIfNeed(source, "X-Mailer", "Agent");
            // To already exists, so nothing is inserted and the original recipient stays. X-Mailer
            // is absent, so it is added.
            HeaderFieldList.InsertHeaderFieldIfNeed(source, "To", "other@example.org");
            HeaderFieldList fields = new HeaderFieldList();
            // The field list is read from the lines as they stand after both inserts.
            // RemoveHeaderField then finds the Bcc field through it even though the name is given
            // in lower case.
            HeaderFieldList.GetHeaderFieldList(0, source, fields);
            HeaderFieldList.RemoveHeaderField(source, fields, "bcc");

            using (MailMessage message = new MailMessage())
            {
                message.LoadMessage(source);
                Assert.Equal("a@example.org", message.ToList.EmailAddresses);
                Assert.Empty(message.BccList);
                Assert.Equal(EncodeMethod.E8Bit, message.Encoding);
                Assert.Equal(new[] { "Crème brûlée" }, ((TextBody)message.Bodies[0]).Strings);
            }
            Assert.Contains("X-Mailer: Agent", source.Cast<string>());
        }

        /// <summary>
        /// Base64 output must match Convert.ToBase64String, and decoding must tolerate a leading
        /// space and CRLF breaks. A '*' must raise EncoderError.
        /// </summary>
        [Fact]
        public void EncoderCodecsAndErrors()
        {
            byte[] data = Binary(300, 4);
            string base64 = Encoder.EncodeToString(new MemoryStream(data), EncodeMethod.Base64);
            Assert.Equal(Convert.ToBase64String(data), base64);
            MemoryStream decoded = new MemoryStream();
            Encoder.Decode(" " + base64.Substring(0, 100) + "\r\n" + base64.Substring(100) + "\r\n", decoded, EncodeMethod.Base64);
            Assert.Equal(data, decoded.ToArray());
            Assert.Throws<EncoderError>(() => Encoder.Decode("abc*def=", EncodeMethod.Base64));

            using (Encoder encoder = new Encoder())
            {
                // The 100 x's force a soft break to keep lines within 76 characters. '=' becomes
                // =3D and é is the single Latin-1 byte E9. The space and tab right before each
                // CRLF become =20 and =09, so trailing whitespace is kept.
                string text = new string('x', 100) + "=é \r\nend\t\r\n";
                encoder.EncodeMethod = EncodeMethod.QuotedPrintable;
                string qp = encoder.Encode(new MemoryStream(Encoding.GetEncoding("iso-8859-1").GetBytes(text)));
                Assert.All(qp.Split(new[] { "\r\n" }, StringSplitOptions.None), line => Assert.True(line.Length <= 76));
                Assert.EndsWith("=3D=E9=20\r\nend=09\r\n", qp);
                decoded = new MemoryStream();
                encoder.Decode(qp, decoded);
                Assert.Equal(text, Encoding.GetEncoding("iso-8859-1").GetString(decoded.ToArray()));

                // Pure ASCII needs no encoding, accented text gets quoted-printable and random
                // binary gets Base64.
                Assert.Equal(EncodeMethod.None, encoder.GetPreferredEncoding("plain text"));
                Assert.Equal(EncodeMethod.QuotedPrintable, encoder.GetPreferredEncoding("Grüße aus Köln"));
                Assert.Equal(EncodeMethod.Base64, encoder.GetPreferredEncoding(new MemoryStream(data)));
            }
        }

        /// <summary>
        /// All inputs name one instant. 10:52:37 at +0200 and 04:52:37 EDT, four hours behind UTC,
        /// both give 08:52:37 UTC, with a parenthesised zone comment and the dashed form with a
        /// leading space accepted. The two-digit-year form has no seconds, so it lands 37 seconds
        /// earlier, and non-date text throws FormatException.
        /// </summary>
        [Fact]
        public void MailAndImapDatesAreRead()
        {
            DateTime expected = new DateTime(2003, 7, 1, 8, 52, 37, DateTimeKind.Utc);
            Assert.Equal(expected, MailMessage.MailTimeToDateTime("Tue, 1 Jul 2003 10:52:37 +0200 (CEST)").ToUniversalTime());
            Assert.Equal(expected, MailMessage.MailTimeToDateTime(" 1-Jul-2003 04:52:37 EDT").ToUniversalTime());
            Assert.Equal(expected.AddSeconds(-37), MailMessage.MailTimeToDateTime("1 Jul 03 08:52 GMT").ToUniversalTime());
            Assert.Throws<FormatException>(() => MailMessage.MailTimeToDateTime("yesterday"));
        }
    }
}
