using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using TalleZo.Tests.Support;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class TimestampTests
    {
        private readonly SigningServer server;
        /// <summary>
        /// The licence is granted again, since other tests in the collection may change it.
        /// </summary>
        public TimestampTests(SigningServer server) { this.server = server; TestLicence.Grant(); }

        /// <summary>
        /// includeContent makes the CMS attached. The file name travels in the multipart filename.
        /// </summary>
        internal static byte[] Sign(SigningServer server, string type, byte[] content, string name = "belge.txt") =>
            server.Post("cades/sign", SigningServer.Card("signatureType", type, "includeContent", "true", "timestampUrl", SigningServer.TsaUrl),
                new Dictionary<string, byte[]> { ["content|" + name] = content }).Body;

        /// <summary>The signature timestamp of the single signer, validated against its TSA certificate and imprint.</summary>
        private static TimeStampToken SignatureTimestamp(byte[] cms)
        {
            var signer = new CmsSignedData(cms).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // The null-conditional keeps a signer without unsigned attributes a null result, which
            // fails the assertion.
            var attr = signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            Assert.NotNull(attr);
            var token = new TimeStampToken(new CmsSignedData(attr.AttrValues[0].GetEncoded()));
            // Validate throws unless the token verifies with the certificate it carries that
            // matches its signer ID.
            token.Validate(token.GetCertificates().EnumerateMatches(token.SignerID).Single());
            // A signature timestamp's imprint is the hash of the signer's signature value, taken
            // with the algorithm the token names.
            var digest = DigestUtilities.CalculateDigest(token.TimeStampInfo.MessageImprintAlgOid, signer.GetSignature());
            Assert.Equal(digest, token.TimeStampInfo.GetMessageImprintDigest());
            return token;
        }

        [Fact]
        public void CadesASignatureCarriesAValidSignatureTimestamp()
        {
            var token = SignatureTimestamp(Sign(server, "CadesA", Encoding.UTF8.GetBytes("zaman damgalı")));
            // CadesA timestamps this signature with a SHA-512 imprint.
            Assert.Equal(NistObjectIdentifiers.IdSha512.Id, token.TimeStampInfo.MessageImprintAlgOid);
        }

        [Fact]
        public void TimestampSettingsGivenToTheParametersTimestampTheSignature()
        {
            var settings = new ESignParams.TimestampSettings { HostUrl = SigningServer.TsaUrl, DigestAlgorithm = DigestAlgorithms.SHA256 };
            // Certificate validation before signing is turned off. The timestamp comes from the
            // settings passed in, not from a request field.
            var parameters = new ESignParams(new SignerPolicy(null), settings) { ValidateCertificateBeforeSigning = false };
            SignatureTimestamp(new ESigner(new Content(Encoding.UTF8.GetBytes("ayarlı")), parameters, DigestAlgorithms.SHA256)
                .Sign(SigningServer.Reader1Pin, 0, SigningServer.Reader1Serial, true, ESignatureTypes.T));
        }

        [Fact]
        public void EsignerUpgradeAddsATimestampAndRefusesAnExistingFile()
        {
            var bes = Sign(server, "TYPE_BES", Encoding.UTF8.GetBytes("yükseltilecek"));
            // A BES signature carries no unsigned attributes at all.
            Assert.Null(new CmsSignedData(bes).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().UnsignedAttributes);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".p7s");
            Esigner.Upgrade(new MemoryStream(bes), SignatureFormats.CAdES, path, ESignatureTypes.T);
            SignatureTimestamp(File.ReadAllBytes(path));
            // The first upgrade created the file, so a second upgrade to the same path throws
            // IOException.
            Assert.Throws<IOException>(() => Esigner.Upgrade(new MemoryStream(bes), SignatureFormats.CAdES, path, ESignatureTypes.T));
        }

        [Fact]
        public void ESignerUpgradeIsRefusedForWantOfTheEsyaLicence()
        {
            var bes = Sign(server, "TYPE_BES", Encoding.UTF8.GetBytes("lisans"));
            // The message is expected to name the missing licence file.
            var ex = Assert.ThrowsAny<Exception>(() => ESigner.Upgrade(new MemoryStream(bes), SignatureFormats.CAdES, SignatureTypes.T));
            Assert.Contains("Lisans dosyası", ex.Message);
        }

        [Fact]
        public void TimestampClientsFetchTokensForAnImprint()
        {
            var imprint = DigestUtilities.CalculateDigest("SHA-256", Encoding.UTF8.GetBytes("özet"));
            // Both clients must return a token whose imprint is exactly the digest they were
            // given.
            ITSAClient iz = new IzTsClient(), bc = new TSAClientBouncyCastle(SigningServer.TsaUrl, null, null, 4096, "SHA-256");
            foreach (var client in new[] { iz, bc })
                Assert.Equal(imprint, new TimeStampToken(new CmsSignedData(client.GetTimeStampToken(imprint))).TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void ATimestampRequestWhereNothingAnswersFails()
        {
            // Nothing listens on loopback port 1, so the request fails with WebException.
            ITSAClient client = new IzTsClient(new TSSettings("http://127.0.0.1:1/", 0, "", tr.gov.tubitak.uekae.esya.api.crypto.alg.DigestAlg.SHA256));
            Assert.Throws<WebException>(() => client.GetTimeStampToken(new byte[32]));
        }
    }
}
