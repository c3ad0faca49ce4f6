/*
 * Integration tests for XAdES signing: XML templates are sent to the server's xades routes or
 * passed straight to XmlSigner, and each result is reloaded and verified with .NET SignedXml
 * against the card certificate. Check confirms a signature and its KeyInfo certificate, and
 * Timestamps verifies the signature's own timestamp tokens with BouncyCastle and counts them.
 * Every document goes through Load, which keeps whitespace so the digests match the signed bytes.
 * Tests cover plain, timestamped and countersigned signatures, UBL placement, the two-step
 * digest-then-attach flow, later timestamp upgrades, and the server's error replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using TalleZo.Tests.Support;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class XadesTests
    {
        private const string Ds = "http://www.w3.org/2000/09/xmldsig#", Xades = "http://uri.etsi.org/01903/v1.3.2#";
        /// <summary>
        /// The empty oa:Signature element is where the enveloped signature is placed, as the parent
        /// check in the first test shows.
        /// </summary>
        private const string Oa = "<oa:Belge xmlns:oa=\"urn:test:oa\">\n  <oa:Icerik>İmzalanacak içerik</oa:Icerik>\n  <oa:Signature></oa:Signature>\n</oa:Belge>";
        /// <summary>
        /// The signature is expected inside ExtensionContent with Id Signature_1, the value cbc:URI
        /// points to as #Signature_1.
        /// </summary>
        private const string Ubl = "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\" xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\">\n"
            + "  <ext:UBLExtensions><ext:UBLExtension><ext:ExtensionContent></ext:ExtensionContent></ext:UBLExtension></ext:UBLExtensions>\n  <cbc:ID>ABC2024000000001</cbc:ID>\n"
            + "  <cac:Signature><cac:DigitalSignatureAttachment><cac:ExternalReference><cbc:URI>#Signature_1</cbc:URI></cac:ExternalReference></cac:DigitalSignatureAttachment></cac:Signature>\n</Invoice>";
        /// <summary>
        /// Signed directly by XmlSigner with earsiv:baslik as the target node.
        /// </summary>
        private const string EArchive = "<earsiv:eArsivRaporu xmlns:earsiv=\"http://earsiv.efatura.gov.tr\">\n  <earsiv:baslik><earsiv:versiyon>1.0</earsiv:versiyon></earsiv:baslik>\n  <earsiv:fatura>1</earsiv:fatura>\n</earsiv:eArsivRaporu>";

        private readonly SigningServer server;
        public XadesTests(SigningServer server) { this.server = server; }

        /// <summary>
        /// Read afresh from terminal 0 on each access, by the reader's serial.
        /// </summary>
        private static X509Certificate2 CardCertificate =>
            Terminal.GetTerminalByIndex(0).GetSignatureCertificate(SigningServer.Reader1Serial).SignatureCertificate.asX509Certificate2();

        private static XmlDocument Load(byte[] xml)
        {
            // Dropping whitespace text nodes would change the canonical bytes and break every
            // reference and SignedInfo digest.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(xml));
            return doc;
        }

        private static List<XmlElement> Signatures(XmlDocument doc) => doc.GetElementsByTagName("Signature", Ds).Cast<XmlElement>().ToList();

        /// <summary>
        /// Checks the signature with SignedXml against the card's certificate and returns the certificate its KeyInfo names.
        /// SignedXml is made on the signature element: made on the document, it leaves out of SignedInfo's inclusive
        /// canonical form the namespaces declared between the root and a nested (counter-)signature.
        /// </summary>
        private static X509Certificate2 Check(XmlElement signature)
        {
            var signedXml = new SignedXml(signature);
            signedXml.LoadXml(signature);
            // The first check uses the card certificate with verifySignatureOnly set, so no chain
            // is built; the second uses the key named in KeyInfo.
            Assert.True(signedXml.CheckSignature(CardCertificate, true));
            Assert.True(signedXml.CheckSignature());
            // Single demands exactly one X509Data block holding exactly one certificate.
            return signedXml.KeyInfo.OfType<KeyInfoX509Data>().Single().Certificates.Cast<X509Certificate2>().Single();
        }

        /// <summary>
        /// The field arguments are name/value pairs handed to SigningServer.Card; returns the raw
        /// reply bytes.
        /// </summary>
        private byte[] Post(string route, byte[] content, params string[] fields) =>
            server.Post(route, SigningServer.Card(fields), new Dictionary<string, byte[]> { ["content|belge.xml"] = content }).Body;

        /// <summary>The timestamps of the signature (not of its counter-signatures): each is valid and stamps the digest of the canonical SignatureValue.</summary>
        private static int Timestamps(XmlElement signature)
        {
            var nsm = new XmlNamespaceManager(signature.OwnerDocument.NameTable);
            nsm.AddNamespace("ds", Ds);
            nsm.AddNamespace("xades", Xades);
            var value = (XmlElement)signature.SelectSingleNode("ds:SignatureValue", nsm);
            var c14n = new XmlDsigC14NTransform();
            // The XPath node-set takes the whole SignatureValue subtree with its attributes and
            // in-scope namespace nodes, so inclusive C14N emits inherited namespace declarations
            // as well.
            c14n.LoadInput(value.SelectNodes("descendant-or-self::node() | descendant-or-self::*/@* | descendant-or-self::*/namespace::*"));
            var imprint = SHA256.Create().ComputeHash((Stream)c14n.GetOutput(typeof(Stream)));
            // Relative to this signature's own ds:Object, so stamps on nested countersignatures
            // are not counted.
            var stamps = signature.SelectNodes("ds:Object/xades:QualifyingProperties/xades:UnsignedProperties/xades:UnsignedSignatureProperties/xades:SignatureTimeStamp/xades:EncapsulatedTimeStamp", nsm);
            foreach (XmlNode stamp in stamps)
            {
                var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(stamp.InnerText)));
                Assert.Equal(imprint, token.TimeStampInfo.GetMessageImprintDigest());
                // Validate throws if the token does not verify against its signer certificate,
                // which fails the test.
                token.Validate(token.GetCertificates().EnumerateMatches(token.SignerID).First());
            }
            return stamps.Count;
        }

        [Fact]
        public void SignGivesAnEnvelopedXadesSignatureOfTheCard()
        {
            var doc = Load(Post("xades/sign", Encoding.UTF8.GetBytes(Oa)));
            var signature = Signatures(doc).Single();
            Assert.Equal("Signature", signature.ParentNode.LocalName);
            Assert.Equal(CardCertificate, Check(signature));
            var properties = signature.GetElementsByTagName("SignedSignatureProperties", Xades)[0].ChildNodes.Cast<XmlNode>();
            Assert.Equal(new[] { "SigningTime", "SigningCertificate", "SignerRole" }, properties.Select(x => x.LocalName));
            // The last signed property is SignerRole, whose text must equal this value.
            Assert.Equal("Tedarikçi", properties.Last().InnerText);
            Assert.Equal(0, Timestamps(signature));

            // Editing the signed text after reparsing must make the reference digest mismatch.
            var text = doc.OuterXml.Replace("İmzalanacak içerik", "Değiştirilmiş içerik");
            var changed = Load(Encoding.UTF8.GetBytes(text));
            var signedXml = new SignedXml(Signatures(changed).Single());
            signedXml.LoadXml(Signatures(changed).Single());
            Assert.False(signedXml.CheckSignature(CardCertificate, true));
        }

        [Fact]
        public void SignXadesTCarriesATimestamp()
        {
            // With XadesT and a TSA URL, exactly one signature timestamp is expected.
            var doc = Load(Post("xades/sign", Encoding.UTF8.GetBytes(Oa), "signatureType", "XadesT", "timestampUrl", SigningServer.TsaUrl));
            var signature = Signatures(doc).Single();
            Check(signature);
            Assert.Equal(1, Timestamps(signature));
        }

        [Fact]
        public void SignSerialAddsACounterSignature()
        {
            var signed = Post("xades/sign", Encoding.UTF8.GetBytes(Oa));
            // Countersigns an already signed document; in document order the outer signature comes
            // first and the nested countersignature second.
            var doc = Load(Post("xades/signserial", signed));
            var signatures = Signatures(doc);
            Assert.Equal(2, signatures.Count);
            Check(signatures[0]);
            Check(signatures[1]);
            Assert.Equal("CounterSignature", signatures[1].ParentNode.LocalName);
            Assert.Contains(signatures[1].GetElementsByTagName("Reference", Ds).Cast<XmlElement>(),
                x => x.GetAttribute("Type") == "http://uri.etsi.org/01903#CountersignedSignature");

            var timestamps = new TimestampConfig(SigningServer.TsaUrl, "0", "", DigestAlg.SHA256);
            // Same countersignature made directly with timestamps; the result is reloaded from
            // OuterXml so whitespace is preserved before checking.
            var upgraded = new XmlSigner().SignSerial(Load(signed), 0, SigningServer.Reader1Serial, SigningServer.Reader1Pin, "oa:Signature", true, timestamps);
            var counter = Signatures(Load(Encoding.UTF8.GetBytes(upgraded.OuterXml)))[1];
            Check(counter);
            Assert.Equal(1, Timestamps(counter));
        }

        [Fact]
        public void SignGuaranteeSignsAUblDocumentAndSerialCountersignsIt()
        {
            var signed = Post("xades/signguarantee", Encoding.UTF8.GetBytes(Ubl));
            var doc = Load(signed);
            var signature = Signatures(doc).Single();
            Assert.Equal("Signature_1", signature.GetAttribute("Id"));
            Assert.Equal("ExtensionContent", signature.ParentNode.LocalName);
            Check(signature);

            doc = Load(Post("xades/signguaranteeserial", signed));
            Assert.Equal(2, Signatures(doc).Count);
            // Both the guarantee signature and its countersignature must verify.
            Signatures(doc).ForEach(x => Check(x));
        }

        [Fact]
        public void CalculateDigestThenAttachSignatureGivesASignatureThatChecks()
        {
            var doc = Load(Encoding.UTF8.GetBytes(Oa));
            // Two-step signing: CalculateDigest returns the bytes to sign and the pending
            // signature, the card signs those bytes, and AttachSignature writes the value into the
            // same context.
            var context = XmlSigner.createContext();
            context.Document = doc;
            var terminal = Terminal.GetTerminalByIndex(0);
            var certificate = terminal.GetSignatureCertificate(SigningServer.Reader1Serial).SignatureCertificate;
            var signer = new XmlSigner();
            var toSign = signer.CalculateDigest(context, certificate, out var signature);

            // The session must be open and logged in before getSigner signs, and is closed
            // afterwards.
            terminal.SmartCard.openSession(1);
            terminal.SmartCard.login(SigningServer.Reader1Pin);
            var value = terminal.SmartCard.getSigner(certificate, "RSA-with-SHA256").sign(toSign);
            terminal.SmartCard.closeSession();

            var result = Load(Encoding.UTF8.GetBytes(signer.AttachSignature(context, value, signature).OuterXml));
            Check(Signatures(result).Single());
        }

        [Fact]
        public void UpgradeAndUpgradeGuaranteeAddTimestamps()
        {
            var timestamps = new TimestampConfig(SigningServer.TsaUrl, "0", "", DigestAlg.SHA256);
            var archive = new XmlSigner().Sign(Load(Encoding.UTF8.GetBytes(EArchive)), 0, SigningServer.Reader1Serial, SigningServer.Reader1Pin, "earsiv:baslik");
            // The upgrade writes to a stream, so a temporary file holds the output and is deleted
            // once read.
            var file = Path.GetTempFileName();
            using (var output = File.Create(file))
                new XmlSigner().Upgrade(new MemoryStream(Encoding.UTF8.GetBytes(archive.OuterXml)), output, true, timestamps);
            var doc = Load(File.ReadAllBytes(file));
            File.Delete(file);
            Check(Signatures(doc).Single());
            Assert.Equal(1, Timestamps(Signatures(doc).Single()));

            // A guarantee signature plus its countersignature; upgrading must give each exactly
            // one timestamp.
            var guarantee = Post("xades/signguaranteeserial", Post("xades/signguarantee", Encoding.UTF8.GetBytes(Ubl)));
            var upgraded = new MemoryStream();
            new XmlSigner().UpgradeGuarantee(new MemoryStream(guarantee), upgraded, true, timestamps);
            doc = Load(upgraded.ToArray());
            Assert.All(Signatures(doc), x => { Check(x); Assert.Equal(1, Timestamps(x)); });

            // A second upgrade of already timestamped signatures must throw exactly Exception with
            // this message.
            var again = Assert.Throws<Exception>(() => new XmlSigner().UpgradeGuarantee(new MemoryStream(upgraded.ToArray()), new MemoryStream(), true, timestamps));
            Assert.Equal("upgrade edilecek bir imza bulunamadı.", again.Message);
        }

        [Fact]
        public void SignRefusesAnXmlWithTwoSignatureNodes()
        {
            // Two placeholder nodes make the target ambiguous, and the server must answer 500 with
            // its message.
            var twice = Oa.Replace("<oa:Signature></oa:Signature>", "<oa:Signature></oa:Signature><oa:Signature></oa:Signature>");
            var response = server.Post("xades/sign", SigningServer.Card(), new Dictionary<string, byte[]> { ["content|belge.xml"] = Encoding.UTF8.GetBytes(twice) });
            Assert.Equal(500, response.Status);
            Assert.Equal("İmzalanacak XML içerisinde bir tane oa:Signature nodu olmalıdır.", response.Json["message"]);
        }

        [Fact]
        public void SignRemoteAnswersTheReasonItCannotRunHere()
        {
            // The remote endpoint is local and not expected to answer, so the reply must report
            // failure with the client error prefix.
            var json = server.Post("xades/signremote", SigningServer.Card("endPoint", "http://127.0.0.1:50001/XmlRemoteSignService", "fileId", "42")).Json;
            Assert.False(json["Success"]);
            Assert.StartsWith("client.SignData() başarısız: ", (string)json["Message"]);
        }
    }
}
