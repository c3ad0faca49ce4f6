/*
 * Tests S/MIME output from the server's mime routes. AssertSigned parses the answer as a
 * multipart/signed message and cuts the first part out of the raw text. It then verifies the
 * detached CMS over it with reader 1's certificate. createsmime builds and signs a new message,
 * signmime signs a posted .eml, and a request without the password field is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Cms;
using TalleZo.Tests.Support;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class SmimeTests
    {
        private readonly SigningServer server;
        public SmimeTests(SigningServer server) { this.server = server; }

        /// <summary>
        /// Parses the message with MimeKit and checks its detached signature (BouncyCastle) over the
        /// first part's bytes as the message carries them (line ends made CRLF, the canonical form a
        /// verifier signs over; MimeKit writes LF under Mono), with reader 1's certificate.
        /// </summary>
        private static MimeMessage AssertSigned(byte[] body)
        {
            var message = MimeMessage.Load(new MemoryStream(body));
            var signed = Assert.IsType<MultipartSigned>(message.Body);
            // The second part must carry the signature, and the micalg parameter must name
            // SHA-256.
            Assert.Equal("application/pkcs7-signature", signed[1].ContentType.MimeType);
            Assert.Equal("sha-256", signed.ContentType.Parameters["micalg"]);
            var signature = new MemoryStream();
            ((MimePart)signed[1]).Content.DecodeTo(signature);

            var text = Encoding.UTF8.GetString(body);
            var marker = "--" + signed.Boundary;
            // start is the first byte after the end of the first boundary line.
            var start = text.IndexOf('\n', text.IndexOf(marker)) + 1;
            // end is the next boundary marker, which closes the signed part.
            var end = text.IndexOf(marker, start);
            // Bare LF and CRLF alike become CRLF, without doubling the CRs already there.
            var firstPart = Encoding.UTF8.GetBytes(text.Substring(start, end - start).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            // The final CRLF before the boundary belongs to the delimiter, not to the signed part,
            // so those two bytes are dropped.
            firstPart = firstPart.Take(firstPart.Length - 2).ToArray();

            var cms = new CmsSignedData(new CmsProcessableByteArray(firstPart), signature.ToArray());
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // The signer certificate is looked up among the certificates the CMS itself carries.
            var cert = cms.GetCertificates().EnumerateMatches(signer.SignerID).Single();
            Assert.Equal(SigningServer.Reader1Serial, cert.SerialNumber.ToString());
            Assert.True(signer.Verify(cert));
            return message;
        }

        [Fact]
        public void CreateSMimeSignsTheNewMessage()
        {
            var fields = SigningServer.Card(
                "subject", "Konu", "message", "<p>Merhaba</p>", "from", "ahmet@example.com", "to", "b@example.com",
                "attachment-count", "1", "attachment0-contenttype", "text/plain", "attachment0-filename", "ek.txt",
                "attachment0-content", Convert.ToBase64String(Encoding.UTF8.GetBytes("ek içeriği")));
            var message = AssertSigned(server.Post("mime/createsmime", fields).Body);
            Assert.Equal("Konu", message.Subject);
            Assert.Contains(message.Attachments.OfType<MimePart>(), x => x.FileName == "ek.txt");
        }

        [Fact]
        public void SignMimeSignsAPostedMessage()
        {
            var posted = new MimeMessage();
            posted.From.Add(MailboxAddress.Parse("ahmet@example.com"));
            posted.To.Add(MailboxAddress.Parse("b@example.com"));
            posted.Subject = "İmzalı ileti";
            posted.Body = new TextPart("plain") { Text = "Merhaba dünya\r\nikinci satır" };
            var ms = new MemoryStream();
            posted.WriteTo(ms);
            var message = AssertSigned(server.Post("mime/signmime", SigningServer.Card(), new Dictionary<string, byte[]> { ["content|mail.eml"] = ms.ToArray() }).Body);
            Assert.Equal("İmzalı ileti", message.Subject);
            // The signed first part must still hold the original plain text, including its second
            // line.
            Assert.Contains("ikinci satır", ((TextPart)((MultipartSigned)message.Body)[0]).Text);
        }

        [Fact]
        public void SignMimeWithoutAPasswordIsRefused()
        {
            var fields = SigningServer.Card();
            // Card always adds the password, so it is removed here to leave only the
            // missing-password fault.
            fields.Remove("password");
            var json = server.Post("mime/signmime", fields, new Dictionary<string, byte[]> { ["content|mail.eml"] = Encoding.UTF8.GetBytes("From: a@example.com\r\nSubject: x\r\n\r\nx\r\n") }).Json;
            Assert.Contains("Parola [password] gönderilmedi.", (string)json["message"]);
        }
    }
}
