/*
 * Checks that S/MIME mail loads into the expected body structure and saves back in a form that
 * reloads the same, with no signing or decrypting involved. Helpers build mail source as a
 * DataStringCollection of lines: Lines wraps raw strings, Base64Lines splits the fixed Pkcs7
 * payload into base64 lines, and P7m wraps that payload in an opaque application/pkcs7-mime
 * message. Each test loads through Load, checks the content type, the signed and encrypted flags
 * and the bodies, saves into a fresh collection, and reloads that to check again. Bytes copies an
 * EnvelopedBody's CryptData into a managed array so that payloads compare by value.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    // Loading and saving S/MIME mail needs no CryptoAPI; Sign/Verify/Encrypt/Decrypt do (Windows only).
    public class SMimeTests
    {
        // Any bytes do as the PKCS #7 payload: nothing here verifies or decrypts it.
        private static readonly byte[] Pkcs7 = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();

        private static DataStringCollection Lines(params string[] lines)
        {
            DataStringCollection result = new DataStringCollection();
            result.AddRange(lines);
            return result;
        }

        private static string[] Base64Lines(byte[] data)
        {
            string s = Convert.ToBase64String(data);
            // Cuts the base64 text into 76-character lines, with a shorter last line; (Length +
            // 75) / 76 rounds up, so the 200 payload bytes give 268 characters and four lines of
            // 76, 76, 76 and 40.
            return Enumerable.Range(0, (s.Length + 75) / 76).Select(i => s.Substring(i * 76, Math.Min(76, s.Length - i * 76))).ToArray();
        }

        private static byte[] Bytes(CryptData data)
        {
            byte[] result = new byte[data.DataSize];
            // CryptData holds its content behind a pointer with DataSize as the length, so
            // Marshal.Copy is needed to get an array that Assert.Equal can compare element by
            // element.
            Marshal.Copy(data.Data, result, 0, data.DataSize);
            return result;
        }

        // An application/pkcs7-mime message of the given smime-type that carries Pkcs7.
        private static DataStringCollection P7m(string smimeType)
        {
            // The Content-Type header is folded: the tab-led line continues it, so loading has to
            // join both lines to see smime-type as well as name.
            DataStringCollection source = Lines(
                "From: Ann <ann@example.com>",
                "To: bob@example.com",
                "Subject: " + smimeType,
                "MIME-Version: 1.0",
                "Content-Type: application/pkcs7-mime; smime-type=" + smimeType + ";",
                "\tname=\"smime.p7m\"",
                "Content-Transfer-Encoding: base64",
                "Content-Disposition: attachment; filename=\"smime.p7m\"",
                "");
            // The base64 body follows the blank line that ends the header, and one more empty line
            // closes the message.
            source.AddRange(Base64Lines(Pkcs7));
            source.Add("");
            return source;
        }

        private static SMimeMessage Load(DataStringCollection source)
        {
            // The caller owns the returned message and disposes it; every test wraps it in using.
            SMimeMessage message = new SMimeMessage();
            message.LoadMessage(source);
            return message;
        }

        [Fact]
        public void SignedMessageLoadsAndSavesWithItsStructure()
        {
            // The boundary parameter is "----sig-boundary", and each delimiter line is "--" plus
            // that value, which is why the part separators below start with six dashes.
            DataStringCollection source = Lines(
                "From: Ann <ann@example.com>",
                "To: bob@example.com",
                "Subject: signed",
                "MIME-Version: 1.0",
                "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\";",
                "\tmicalg=sha-256; boundary=\"----sig-boundary\"",
                "",
                "This is an S/MIME signed message",
                "",
                "------sig-boundary",
                "Content-Type: text/plain; charset=\"us-ascii\"",
                "Content-Transfer-Encoding: 7bit",
                "",
                "Hello Bob,",
                "the signed text.",
                "",
                "------sig-boundary",
                "Content-Type: application/pkcs7-signature; name=\"smime.p7s\"",
                "Content-Transfer-Encoding: base64",
                "Content-Disposition: attachment; filename=\"smime.p7s\"",
                "");
            source.AddRange(Base64Lines(Pkcs7));
            // The final delimiter adds a trailing "--", which ends the multipart body.
            source.AddRange(new string[] { "", "------sig-boundary--", "" });

            DataStringCollection saved = new DataStringCollection();
            using (SMimeMessage message = Load(source))
            {
                Assert.Equal("multipart/signed", message.ContentType);
                Assert.True(message.IsSigned);
                Assert.False(message.IsEncrypted);
                Assert.Equal(2, message.Bodies.Count);
                // The signed part is kept as an SMimeBody whose Header and Source hold its lines
                // as read, including the blank line before the next delimiter, because the
                // signature covers exactly those lines.
                SMimeBody signed = Assert.IsType<SMimeBody>(message.Bodies[0]);
                Assert.Equal(new[] { "Content-Type: text/plain; charset=\"us-ascii\"", "Content-Transfer-Encoding: 7bit" }, signed.Header);
                Assert.Equal(new[] { "Hello Bob,", "the signed text.", "" }, signed.Source);
                // The signature part becomes an EnvelopedBody whose Data holds the base64-decoded
                // payload.
                EnvelopedBody signature = Assert.IsType<EnvelopedBody>(message.Bodies[1]);
                Assert.Equal(Pkcs7, Bytes(signature.Data));
                message.SaveMessage(saved);
            }

            // The signed part is written back byte for byte, or the signature would not match it.
            string text = string.Join("\r\n", saved.Cast<string>());
            // The expected text runs from the line break before the part header to the "--" of the
            // next delimiter, so any change in header order, folding or the trailing blank line
            // fails this check.
            Assert.Contains("\r\nContent-Type: text/plain; charset=\"us-ascii\"\r\nContent-Transfer-Encoding: 7bit\r\n\r\nHello Bob,\r\nthe signed text.\r\n\r\n--", text);
            // The micalg parameter sat on the folded continuation line, so this shows that saving
            // writes it out again.
            Assert.Contains("micalg=sha-256", text);
            // Reloading the saved lines shows that the output parses into the same structure and
            // payload.
            using (SMimeMessage message = Load(saved))
            {
                Assert.True(message.IsSigned);
                Assert.Equal(new[] { "Hello Bob,", "the signed text.", "" }, Assert.IsType<SMimeBody>(message.Bodies[0]).Source);
                Assert.Equal(Pkcs7, Bytes(Assert.IsType<EnvelopedBody>(message.Bodies[1]).Data));
            }
        }

        [Fact]
        public void EnvelopedMessageLoadsAndSavesWithItsStructure()
        {
            DataStringCollection saved = new DataStringCollection();
            // P7m puts the whole message into one base64 body, so loading yields exactly one
            // EnvelopedBody and takes SMimeContentType from the smime-type parameter.
            using (SMimeMessage message = Load(P7m("enveloped-data")))
            {
                Assert.Equal("application/pkcs7-mime", message.ContentType);
                Assert.Equal("enveloped-data", message.SMimeContentType);
                Assert.True(message.IsEncrypted);
                Assert.False(message.IsSigned);
                EnvelopedBody envelope = Assert.IsType<EnvelopedBody>(Assert.Single(message.Bodies));
                Assert.Equal(Pkcs7, Bytes(envelope.Data));
                message.SaveMessage(saved);
            }

            using (SMimeMessage message = Load(saved))
            {
                Assert.Equal("application/pkcs7-mime", message.ContentType);
                Assert.Equal("enveloped-data", message.SMimeContentType);
                Assert.Equal(Pkcs7, Bytes(Assert.IsType<EnvelopedBody>(Assert.Single(message.Bodies)).Data));
            }
        }

        [Fact]
        public void OpaqueSignedMessageSavesAsSignedData()
        {
            DataStringCollection saved = new DataStringCollection();
            // The loaded message is disposed as soon as it is saved; only the saved lines are
            // checked.
            using (SMimeMessage message = Load(P7m("signed-data")))
                message.SaveMessage(saved);

            using (SMimeMessage message = Load(saved))
            {
                Assert.Equal("signed-data", message.SMimeContentType);
                // Here IsSigned comes from smime-type=signed-data on an application/pkcs7-mime
                // message rather than from multipart/signed.
                Assert.True(message.IsSigned);
                Assert.False(message.IsEncrypted);
                Assert.Equal(Pkcs7, Bytes(Assert.IsType<EnvelopedBody>(Assert.Single(message.Bodies)).Data));
            }
        }
    }
}
