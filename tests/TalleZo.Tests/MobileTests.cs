using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ElveVio.Models.FingerPrintCalculator;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkcs;
using TalleZo.Tests.Support;
using tr.gov.tubitak.uekae.esya.api.infra.mobile;
using Xunit;

namespace TalleZo.Tests
{
    /// <summary>Mobile signature against the stand-in service the server fixture starts.</summary>
    [Collection("server")]
    public class MobileTests
    {
        private const string Phone = global::MobileSignatureService.MobileSignatureServer.KnownPhoneNumber;

        public MobileTests(SigningServer server) { }

        [Fact]
        public void SignGivesACmsWithTheContentVerifiedByTheSubscribersCertificate()
        {
            var content = Encoding.UTF8.GetBytes("mobil imza içeriği");
            // The CMS is attached, so the signed content can be written back out and compared byte
            // for byte with the input.
            var cms = new CmsSignedData(new MobileSign().Sign(content, Phone, MobileSign.GsmOperator.TURKCELL, "Onaylıyor musunuz?"));
            var attached = new MemoryStream();
            cms.SignedContent.Write(attached);
            Assert.Equal(content, attached.ToArray());

            var p12 = new Pkcs12StoreBuilder().Build();
            using (var s = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mobile.p12")))
                p12.Load(s, "mobile".ToCharArray());
            // The subscriber certificate is the one whose alias holds a private key, and Single
            // requires the CMS to have exactly one signer.
            var subscriber = p12.GetCertificate(p12.Aliases.First(p12.IsKeyEntry)).Certificate;
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(subscriber));
        }

        [Fact]
        public void SignForAnUnknownNumberSaysItIsNotASubscriber()
        {
            var ex = Assert.ThrowsAny<Exception>(() => new MobileSign().Sign(new byte[] { 1 }, "5550000000", MobileSign.GsmOperator.TURKCELL, "x"));
            Assert.Equal("Telefon numarası geçersiz veya mobil imza abonesi değil.", ex.Message);
        }

        [Fact]
        public void FingerPrintDependsOnTheHashAndSigningTimeOnly()
        {
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Phone, operator, the null and false arguments and the UTC time are fixed, so the
            // print can vary only with the SHA-256 of the text.
            string fingerPrint(string text) => new FingerPrintCalculator(new PhoneNumberAndOperator(Phone, Operator.TURKCELL),
                Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))), null, false, time).GetFingerPrintHexString();

            var first = fingerPrint("belge");
            // 64 uppercase hex digits are 32 bytes.
            Assert.Matches("^[0-9A-F]{64}$", first);
            Assert.Equal(first, fingerPrint("belge"));
            Assert.NotEqual(first, fingerPrint("başka belge"));
        }
    }
}
