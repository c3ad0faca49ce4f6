/*
 * Integration tests that post CMS signatures to a shared signing server's verify and extract
 * routes and check the JSON or raw bytes it returns, then check certificate validation of the card
 * certificate against certificates made locally with BouncyCastle. Each signature comes from
 * TimestampTests.Sign on the same server fixture. The constructor grants the licence before any
 * test body runs. Uploads go in a byte dictionary and plain fields in a string dictionary, and
 * replies are read as parsed Json or raw Body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TalleZo.Tests.Support;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class VerifyTests
    {
        /// <summary>
        /// The leading PDF header matters: the first test expects the extracted name and MIME type
        /// of a PDF even though the upload is named imza.p7s.
        /// </summary>
        private static readonly byte[] Text = Encoding.UTF8.GetBytes("%PDF-1.4 doğrulanacak belge");
        private readonly SigningServer server;
        public VerifyTests(SigningServer server) { this.server = server; TestLicence.Grant(); }

        /// <summary>
        /// Sends no text fields (null) and puts the CMS in the byte dictionary under a key that
        /// carries both the field and the upload name, returning the parsed JSON reply.
        /// </summary>
        private dynamic VerifyCades(byte[] cms) =>
            server.Post("verify/cades", null, new Dictionary<string, byte[]> { ["content|imza.p7s"] = cms }).Json;

        private static string TempFile(byte[] data)
        {
            // The double extension is relied on later: the server is expected to report the name
            // minus its last extension, so a file named "abc.txt.p7s" yields "abc.txt" and a
            // text/plain MIME type.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt.p7s");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void VerifyCadesOfASignatureIsValidAndFailsWhenTheContentIsAltered()
        {
            var cms = TimestampTests.Sign(server, "CadesA", Text);
            var json = VerifyCades(cms);
            Assert.Equal(0, json["Code"]);
            Assert.Equal("imza.pdf", json["ExtractedFileName"]);
            Assert.Equal("application/pdf", json["ExtractedMimeType"]);
            Assert.True(json["VerificationResult"]["IsValid"]);
            var signature = json["VerificationResult"]["SignatureValidationResults"][0];
            Assert.Equal("Ahmet Yilmaz", signature["Certificate"]["OwnerName"]);
            Assert.Equal("RSA-with-SHA256", signature["SignatureAlgorithm"]);
            // SigningTime arrives as a string of Unix milliseconds and must fall within the five
            // minutes before the check.
            Assert.InRange(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse((string)signature["SigningTime"])).UtcDateTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
            Assert.Single(signature["TimeStamps"]);

            var altered = (byte[])cms.Clone();
            // Code page 28591 maps each byte to exactly one char, so the string index equals the
            // byte offset in the CMS; the ASCII bytes of "belge" appear unchanged inside the
            // encapsulated content.
            var at = Encoding.GetEncoding(28591).GetString(altered).IndexOf("belge");
            // Changing one content byte breaks the message digest, so the signature must now
            // report Invalid even though the CMS still parses.
            altered[at] = (byte)'B';
            json = VerifyCades(altered);
            Assert.False(json["VerificationResult"]["IsValid"]);
            Assert.Equal("Invalid", json["VerificationResult"]["SignatureValidationResults"][0]["Result"]["Key"]);
        }

        [Fact]
        public void VerifyLocalFileReadsTheFileAndAnswersCode1ForAMissingPath()
        {
            var path = TempFile(TimestampTests.Sign(server, "TYPE_BES", Text));
            var json = server.Post("verify/localfile", new Dictionary<string, string> { ["filename"] = path }).Json;
            Assert.Equal(0, json["Code"]);
            Assert.Equal(Path.GetFileNameWithoutExtension(path), json["ExtractedFileName"]);
            Assert.Equal("text/plain", json["ExtractedMimeType"]);
            Assert.True(json["VerificationResult"]["IsValid"]);
            // Appending ".yok" gives a path that was never written, which must produce Code 1
            // instead of an exception.
            json = server.Post("verify/localfile", new Dictionary<string, string> { ["filename"] = path + ".yok" }).Json;
            Assert.Equal(1, json["Code"]);
        }

        [Fact]
        public void ExtractGivesTheSignedContent()
        {
            var cms = TimestampTests.Sign(server, "TYPE_BES", Text);
            Assert.Equal(Text, server.Post("extract/cades", null, new Dictionary<string, byte[]> { ["content|belge.txt.p7s"] = cms }).Body);
            // With responseType Json the content comes back Base64 encoded in "File", while
            // extract/cades returns the raw bytes.
            var json = server.Post("extract/localfile", new Dictionary<string, string> { ["filename"] = TempFile(cms), ["responseType"] = "Json" }).Json;
            Assert.Equal(Convert.ToBase64String(Text), json["File"]);
        }

        [Fact]
        public void ValidateCertificatePassesTheCardCertificateAndFailsAForgedExpiredOrSelfSignedOne()
        {
            var card = EasySigner.GetCertificates(0).Single(x => x.CertificateSerialNumber == SigningServer.Reader1Serial);
            Assert.True(card.ValidateCertificate().IsValidationSuccess);
            // Exactly two of the validation details succeed for the card certificate.
            Assert.Equal(2, card.ValidateCertificate().ValidationDetails.Count(x => x.Success));

            // A fresh key pair unrelated to the card issuer's key, so any certificate it signs
            // under the issuer's name cannot verify against that issuer.
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var other = keys.GenerateKeyPair();
            Certificate issued(DateTime from, DateTime to, string issuer = null)
            {
                var generator = new X509V3CertificateGenerator();
                generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
                generator.SetIssuerDN(new X509Name(issuer ?? card.SignatureCertificate.getIssuer().stringValue()));
                generator.SetSubjectDN(new X509Name("CN=Deneme"));
                generator.SetNotBefore(from);
                generator.SetNotAfter(to);
                generator.SetPublicKey(other.Public);
                return new Certificate(generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", other.Private)).GetEncoded());
            }
            // Single throws if no detail, or more than one, has this text, which would fail the
            // test.
            bool check(Certificate c, string text) => c.ValidateCertificate().ValidationDetails.Single(x => x.CheckText == text).Success;

            // Valid dates but the wrong signing key, so only the signature check fails.
            var forged = issued(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
            Assert.False(forged.ValidateCertificate().IsValidationSuccess);
            Assert.False(check(forged, "Sertifika imza kontrolü"));
            Assert.True(check(forged, "Sertifika geçerlilik süresi kontrolü"));
            // Ended yesterday, so the validity-period check must fail.
            Assert.False(check(issued(DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-1)), "Sertifika geçerlilik süresi kontrolü"));
            // Issuer equals its own subject, making it self-issued, yet the signature check still
            // fails.
            Assert.False(check(issued(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), "CN=Deneme"), "Sertifika imza kontrolü"));
        }
    }
}
