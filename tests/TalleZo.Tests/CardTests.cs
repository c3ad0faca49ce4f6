/*
 * Tests the server's reader, certificate and raw-signature routes against the two test readers.
 * Answers are compared with the certificate read directly through EasySigner, which is also what
 * CadesTests verifies against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TalleZo.Tests.Support;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class CardTests
    {
        private readonly SigningServer server;
        public CardTests(SigningServer server) { this.server = server; }

        /// <summary>
        /// The certificate is rebuilt on each access from reader index 0 as a BouncyCastle
        /// certificate. Single throws unless that reader holds exactly one certificate.
        /// </summary>
        internal static X509Certificate CardCertificate =>
            new X509CertificateParser().ReadCertificate(EasySigner.GetCertificates(0).Single().SignatureCertificate.getBytes());

        [Fact]
        public void TerminalsListBothReaders()
        {
            var json = server.Post("terminals", null).Json;
            Assert.Equal(0, json["Code"]);
            // Each Terminals entry is read as a dictionary with index and name keys, and the
            // expected order is reader 0 first.
            Assert.Equal(new[] { "0:Reader1", "1:Reader2" }, ((object[])json["Terminals"]).Select(t => ((dynamic)t)["index"] + ":" + ((dynamic)t)["name"]).ToArray());
        }

        [Fact]
        public void CertificatesOfReader1ShowTheOwnerAndSerial()
        {
            var json = server.Post("certificates", new Dictionary<string, string> { ["terminal"] = "0" }).Json;
            var cert = json["Terminal"]["Certificates"][0];
            Assert.Equal("Ahmet Yilmaz", cert["OwnerName"]);
            Assert.Equal(SigningServer.Reader1Serial, cert["CertificateSerialNumber"]);
            Assert.Equal("TR", cert["Country"]);
            Assert.False(cert["IsExpired"]);
            Assert.False(cert["IsMaliMuhurCertificate"]);
            Assert.False(string.IsNullOrEmpty((string)cert["Serial"]));
            Assert.Contains("@", (string)cert["Email"]);
        }

        [Fact]
        public void TerminalsAndCertificatesShowBothReadersWithTheirCertificates()
        {
            var terminals = (object[])server.Post("terminalsandcertificates", null).Json["Terminals"];
            // Each reader's first certificate is compared, giving 4097 for reader 0 and 4098 for
            // reader 1.
            Assert.Equal(new[] { "4097", "4098" }, terminals.Select(t => (string)((dynamic)t)["Certificates"][0]["CertificateSerialNumber"]).ToArray());
        }

        [Fact]
        public void X509CertificateReturnsTheCardCertificateAsBinaryAndJson()
        {
            var binary = server.Post("x509certificate", SigningServer.Card()).Body;
            // Both forms must carry identical certificate bytes: the raw body in one, the Base64
            // "File" field in the other.
            Assert.Equal(CardCertificate, new X509CertificateParser().ReadCertificate(binary));
            var json = server.Post("x509certificate", SigningServer.Card("responseType", "Json")).Json;
            Assert.Equal(binary, Convert.FromBase64String(json["File"]));
        }

        [Fact]
        public void SignatureValueVerifiesOverThePostedContent()
        {
            var content = Encoding.UTF8.GetBytes("imzalanacak içerik");
            var json = server.Post("getsignaturevalue", SigningServer.Card(), new Dictionary<string, byte[]> { ["content"] = content }).Json;
            // The value is checked as a plain SHA256withRSA signature over the posted bytes, so
            // getsignaturevalue returns a bare signature rather than CMS.
            var verifier = SignerUtilities.GetSigner("SHA256WITHRSA");
            verifier.Init(false, CardCertificate.GetPublicKey());
            verifier.BlockUpdate(content, 0, content.Length);
            Assert.True(verifier.VerifySignature(Convert.FromBase64String(json["SignedContent"])));
        }

        [Fact]
        public void AnUnknownReaderOrAWrongPinIsAnswered()
        {
            // An unknown reader index is reported as Code 400 by the certificates route but as
            // Status 2 by x509certificate. A wrong password gives Status 500 titled
            // SmartCardLoginException.
            Assert.Equal(400, server.Post("certificates", new Dictionary<string, string> { ["terminal"] = "7" }).Json["Code"]);
            Assert.Equal(2, server.Post("x509certificate", SigningServer.Card("terminal", "7")).Json["Status"]);
            var json = server.Post("getsignaturevalue", SigningServer.Card("password", "0000", "content", "x")).Json;
            Assert.Equal(500, json["Status"]);
            Assert.Equal("SmartCardLoginException", json["title"]);
        }
    }
}
