/*
 * Tests the CAdES routes of the shared signing server and the in-process signing API, checking
 * each signature with BouncyCastle against the certificate on reader 0. Each test posts form
 * fields built by SigningServer.Card, plus a file where one is needed. The returned bytes go to
 * Verified, which parses an attached or detached CMS, counts the top-level signers and verifies
 * every signer and direct counter-signer. The xUnit "server" collection injects the same
 * SigningServer fixture here and in CardTests, and xUnit does not run tests of one collection in
 * parallel. That matters for the test that revokes the licence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Cms;
using TalleZo.Tests.Support;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class CadesTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("imzalanacak belge");
        private readonly SigningServer server;
        public CadesTests(SigningServer server) { this.server = server; }

        private static Dictionary<string, byte[]> File(byte[] data) => new Dictionary<string, byte[]> { ["content|belge.txt"] = data };

        /// <summary>
        /// The extra arguments go unchanged to SigningServer.Card, and the raw body is returned. An
        /// error reply therefore shows up only as a CMS parse failure in Verified.
        /// </summary>
        private byte[] Post(string route, byte[] content, params string[] more) => server.Post(route, SigningServer.Card(more), File(content)).Body;

        /// <summary>Reads the CMS with BouncyCastle and checks that each signer (and counter-signer) verifies with the card's certificate.</summary>
        private static SignerInformation[] Verified(byte[] cms, byte[] detached = null, int count = 1)
        {
            // With detached content, BouncyCastle hashes the supplied bytes instead of
            // encapsulated content, so verification fails unless they are exactly the bytes that
            // were signed.
            var data = detached == null ? new CmsSignedData(cms) : new CmsSignedData(new CmsProcessableByteArray(detached), cms);
            var signers = data.GetSignerInfos().GetSigners().ToArray();
            // Only top-level signers are counted here. Counter-signatures hang under their signer
            // and are checked on the next line.
            Assert.Equal(count, signers.Length);
            // Counter-signatures are gathered one level deep. Each signature, including a
            // counter-signature, must verify with the reader 0 certificate.
            Assert.All(signers.Concat(signers.SelectMany(s => s.GetCounterSignatures().GetSigners())), s => Assert.True(s.Verify(CardTests.CardCertificate)));
            return signers;
        }

        [Fact]
        public void SignAttachedAndDetachedVerify()
        {
            // includeContent "true" asks for an attached signature, and the SHA-512 request is
            // checked through the signer's digest OID.
            var attached = Post("cades/sign", Data, "includeContent", "true", "signatureType", "TYPE_BES", "digestAlgorithm", "SHA512");
            Assert.Equal(NistObjectIdentifiers.IdSha512.Id, Verified(attached)[0].DigestAlgOid);
            var content = new MemoryStream();
            // Writing SignedContent recovers the encapsulated bytes, which must equal the original
            // document.
            new CmsSignedData(attached).SignedContent.Write(content);
            Assert.Equal(Data, content.ToArray());

            var other = Encoding.UTF8.GetBytes("başka belge");
            // Without includeContent the signature is verified as detached over the other
            // document.
            Verified(Post("cades/sign", other), other);
            // responseType Json carries the same signature Base64-encoded under "File".
            var json = server.Post("cades/sign", SigningServer.Card("responseType", "Json"), File(other)).Json;
            Verified(Convert.FromBase64String(json["File"]), other);
        }

        [Fact]
        public void SignSerialAddsACounterSignatureAndSignParallelASecondSigner()
        {
            var signature = Post("cades/sign", Data, "includeContent", "true");
            // signserial keeps one top-level signer and gives it exactly one counter-signature,
            // while signparallel yields two signers.
            Assert.Equal(1, Verified(Post("cades/signserial", signature))[0].GetCounterSignatures().Count);
            Verified(Post("cades/signparallel", signature), null, 2);

            var signer = new ESigner(new Content(signature), new ESignParams(new SignerPolicy()), DigestAlgorithms.SHA256);
            // The 2-second sleep means a counter-signature made now must carry a later signing
            // time than the original. With the signature made at T, before is about T+1, so
            // reusing time T fails. The one-second slack absorbs truncation of the time to whole
            // seconds.
            System.Threading.Thread.Sleep(2000);
            var before = DateTime.UtcNow.AddSeconds(-1);
            var counter = Verified(signer.SignSerial(SigningServer.Reader1Pin, 0, SigningServer.Reader1Serial, ESignatureTypes.TYPE_BES))[0].GetCounterSignatures().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(Org.BouncyCastle.Asn1.Cms.Time.GetInstance(counter.SignedAttributes[Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime].AttrValues[0]).ToDateTime() >= before);
        }

        [Fact]
        public void SignDigestVerifiesAsADetachedSignatureOverTheFile()
        {
            // Only the SHA-256 hash is posted, yet the result must verify as a detached signature
            // over Data itself.
            var digest = Convert.ToBase64String(SHA256.Create().ComputeHash(Data));
            Verified(server.Post("cades/signdigest", SigningServer.Card("digest", digest)).Body, Data);
        }

        [Fact]
        public void WrongRequestsAreAnswered()
        {
            // A digest request asking to include content, and an unknown signature type, are both
            // answered with Status 2. A plain file sent to signserial is reported as
            // NotSignedDataException.
            Assert.Equal(2, server.Post("cades/signdigest", SigningServer.Card("digest", "AAAA", "includeContent", "true")).Json["Status"]);
            Assert.Equal(2, server.Post("cades/sign", SigningServer.Card("signatureType", "XYZ"), File(Data)).Json["Status"]);
            Assert.Equal("NotSignedDataException", server.Post("cades/signserial", SigningServer.Card(), File(Data)).Json["title"]);
            // Grant sits in finally so that a failed assertion does not leave the licence revoked
            // for later tests in the shared collection.
            TestLicence.Revoke();
            try
            {
                Assert.Equal(1, server.Post("cades/sign", SigningServer.Card(), File(Data)).Json["Status"]);
            }
            finally
            {
                TestLicence.Grant();
            }
        }

        [Fact]
        public void TwoStepSigningWithTheValueSignedOutside()
        {
            var certificate = EasySigner.GetCertificates(0).Single();
            var parameters = new ESignParams(new SignerPolicy());
            var time = DateTime.UtcNow;
            var card = Terminal.GetTerminalByIndex(0).SmartCard;
            // logout and closeSession run in finally, so the card session is released even when
            // signing throws.
            byte[] signOutside(byte[] toBeSigned)
            {
                card.openSession(1);
                card.login(SigningServer.Reader1Pin);
                try { return card.getSigner(certificate.SignatureCertificate, "RSA-with-SHA256").sign(toBeSigned); }
                finally { card.logout(); card.closeSession(); }
            }

            // The same time goes into the digest calculation and into Sign because the digest
            // depends on it. A different time would produce other to-be-signed bytes, and the
            // value would not verify.
            var value = signOutside(DigestCalculator.GetDigestForCAdES(new Content(Data), certificate, parameters, time));
            var signature = new ESigner(new Content(Data), parameters, DigestAlgorithms.SHA256).Sign(new PseudoSigner(value), certificate, ESignatureTypes.TYPE_BES, false, time);
            Verified(signature, Data);

            var attached = new ESigner(new Content(Data), parameters, DigestAlgorithms.SHA256).Sign(SigningServer.Reader1Pin, 0, SigningServer.Reader1Serial, true);
            // The parallel digest is computed over the attached signature, and the outside value
            // becomes its second signer.
            value = signOutside(DigestCalculator.GetDigestForCAdESParallel(new Content(attached), certificate, parameters, time));
            Verified(new ESigner(new Content(attached), parameters, DigestAlgorithms.SHA256).SignParallel(new ClientSignAppend(value), certificate, ESignatureTypes.TYPE_BES, time), null, 2);
        }

        [Fact]
        public void EasySignerListsAndSigns()
        {
            // Readers are listed in index order, so index 1 is Reader2, whose certificate serial
            // is "4098".
            Assert.Equal(new[] { "Reader1", "Reader2" }, EasySigner.GetTerminals().Select(t => t.Name).ToArray());
            Assert.Equal("4098", EasySigner.GetCertificates(1).Single().CertificateSerialNumber);
            string serial = SigningServer.Reader1Serial, pin = SigningServer.Reader1Pin;
            var signature = EasySigner.CAdES.Sign(new MemoryStream(Data), 0, serial, pin, true);
            Verified(signature);
            Assert.Equal(1, Verified(EasySigner.CAdES.SignSerial(new MemoryStream(signature), 0, serial, pin, true))[0].GetCounterSignatures().Count);
            Verified(EasySigner.CAdES.SignParallel(new MemoryStream(signature), 0, serial, pin, true), null, 2);
            // SignDigest takes a ready SHA-512 hash, and the result must verify detached over the
            // original Data.
            Verified(EasySigner.CAdES.SignDigest(SHA512.Create().ComputeHash(Data), 0, serial, pin, digestAlgorithm: DigestAlgorithms.SHA512), Data);
        }
    }
}
