/*
 * Tests PAdES signing through the running server's pades routes, using one-paragraph PDFs built
 * with iTextSharp. Signatures are read back as AcroFields and checked with PadesValidator. Visible
 * and invisible placement, document timestamps, detached output and tamper detection are covered,
 * along with the bulk folder job. The bulk tests start the job, then poll it through its tracker
 * until it reports completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using TalleZo.Tests.Support;
using TalleZo.Validators;
using Xunit;

namespace TalleZo.Tests
{
    [Collection("server")]
    public class PadesTests
    {
        private readonly SigningServer server;
        public PadesTests(SigningServer server) { this.server = server; }

        /// <summary>
        /// Builds a fresh PDF whose Info title is "Test belgesi". The tamper tests search the raw
        /// bytes for that title.
        /// </summary>
        private static byte[] MakePdf(string text)
        {
            var ms = new MemoryStream();
            var document = new Document();
            PdfWriter.GetInstance(document, ms);
            document.AddTitle("Test belgesi");
            document.Open();
            document.Add(new Paragraph(text));
            document.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Each signing request posts a newly built PDF under the file field "content" with the
        /// file name belge.pdf, and returns the raw response body.
        /// </summary>
        private byte[] Sign(string route, Dictionary<string, string> fields) =>
            server.Post(route, fields, new Dictionary<string, byte[]> { ["content|belge.pdf"] = MakePdf("Imzalanacak belge") }).Body;

        private static ESignValidateResult Validate(byte[] pdf) => new PadesValidator().ValidateFile(pdf);

        /// <summary>
        /// ISO-8859-1 maps every byte to one char and back, so a string replace on the decoded PDF
        /// changes only the matched bytes.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private static AcroFields Fields(byte[] pdf) => new PdfReader(pdf).AcroFields;

        [Fact]
        public void SignedPdfValidatesWithAndWithoutARectangleAndNotAfterAChange()
        {
            var visible = Sign("pades/sign", SigningServer.Card("llx", "50", "lly", "60", "urx", "250", "ury", "120", "addESignedText", "true"));
            var invisible = Sign("pades/sign", SigningServer.Card());

            var fields = Fields(visible);
            var name = fields.GetSignatureNames().Single();
            // GetFieldPositions returns the page followed by llx, lly, urx, ury. The visible field
            // therefore sits on page 1 at the posted rectangle 50,60 to 250,120.
            Assert.Equal(new[] { 1f, 50f, 60f, 250f, 120f }, fields.GetFieldPositions(name));
            Assert.Equal("Security", fields.GetSignatureDictionary(name).GetAsString(PdfName.Location).ToUnicodeString());
            // Without a rectangle the field still exists, but its rectangle is all zeros. Skip(1)
            // drops the page number.
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, Fields(invisible).GetFieldPositions(Fields(invisible).GetSignatureNames().Single()).Skip(1));
            foreach (var pdf in new[] { visible, invisible })
            {
                var result = Validate(pdf);
                Assert.True(result.IsValid);
                // Both PDFs are signed with reader 1's card, whose serial is 4097.
                Assert.Equal("4097", result.SignatureValidationResults.Single().Certificate.CertificateSerialNumber);
            }

            // Both titles have the same length, so the byte ranges still line up, but the signed
            // digest no longer matches the bytes.
            var changed = Latin1.GetBytes(Latin1.GetString(visible).Replace("(Test belgesi)", "(Test belgesX)"));
            Assert.NotEqual(visible, changed);
            Assert.False(Validate(changed).IsValid);
        }

        [Fact]
        public void CadesAAddsADocumentTimestamp()
        {
            var pdf = Sign("pades/sign", SigningServer.Card("signatureType", "CadesA", "timestampUrl", SigningServer.TsaUrl));
            var fields = Fields(pdf);
            var names = fields.GetSignatureNames();
            Assert.Equal(2, names.Count);
            // The /ETSI.RFC3161 subfilter marks a document timestamp. It is the last field added,
            // after the signature.
            Assert.Equal("/ETSI.RFC3161", fields.GetSignatureDictionary(names.Last()).GetAsName(PdfName.Subfilter).ToString());
            Assert.True(fields.SignatureCoversWholeDocument(names.Last()));
            var result = Validate(pdf);
            Assert.True(result.IsValid);
            Assert.Equal(2, result.SignatureValidationResults.Count());
            // Type T with a timestamp URL also yields two signature fields.
            Assert.Equal(2, Fields(Sign("pades/sign", SigningServer.Card("signatureType", "T", "timestampUrl", SigningServer.TsaUrl))).GetSignatureNames().Count);

            // A change that only the timestamp covers (its field's name) is caught by the timestamp alone.
            var changed = Latin1.GetBytes(Latin1.GetString(pdf).Replace("/T(Signature2)", "/T(Signature9)"));
            // Results come in field order. The first signature's range ends before the timestamp's
            // revision, so only the timestamp reports Invalid.
            Assert.Equal(new[] { SignatureValidationInfo.ValidationResultType.Valid, SignatureValidationInfo.ValidationResultType.Invalid }, Validate(changed).SignatureValidationResults.Select(x => x.Result).ToArray());
        }

        [Fact]
        public void SignUnmergedAnswersTheDetachedSignatureOnly()
        {
            // The response parses as a CMS with no encapsulated content, and it holds only the
            // signature.
            var cms = new CmsSignedData(Sign("pades/signunmerged", SigningServer.Card()));
            Assert.Null(cms.SignedContent);
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.Equal(4097, signer.SignerID.SerialNumber.IntValue);
            // This OID is SHA-256.
            Assert.Equal("2.16.840.1.101.3.4.2.1", signer.DigestAlgOid);
        }

        /// <summary>
        /// Starts a bulk job and polls it with the returned Tracker. Failed files are fetched once
        /// IsCompleted is true.
        /// </summary>
        private dynamic Bulk(Dictionary<string, string> fields)
        {
            string tracker = server.Post("pades/bulk", fields).Json["Tracker"];
            var key = new Dictionary<string, string> { ["operationKey"] = tracker };
            // 600 polls at 200 ms give about two minutes before a TimeoutException.
            for (var i = 0; i < 600; i++)
            {
                var progress = server.Post("pades/bulkresult", key).Json;
                if (progress["IsCompleted"])
                    return new { Progress = progress, Failed = server.Post("pades/failedfiles", key).Text };
                Thread.Sleep(200);
            }
            throw new TimeoutException();
        }

        private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void BulkSignsPdfsAsPadesAndOtherFilesAsCades()
        {
            var source = NewDir();
            // The target folder is only a path. It is not created here.
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(Path.Combine(source, "a.pdf"), MakePdf("bir"));
            File.WriteAllBytes(Path.Combine(source, "b.pdf"), MakePdf("iki"));
            File.WriteAllText(Path.Combine(source, "c.txt"), "metin");
            // d.p7s is already a CAdES file with its content attached, made by the cades/sign
            // route.
            File.WriteAllBytes(Path.Combine(source, "d.p7s"), server.Post("cades/sign", SigningServer.Card("includeContent", "true"), new Dictionary<string, byte[]> { ["content|d.txt"] = Encoding.UTF8.GetBytes("imzalı") }).Body);

            var done = Bulk(SigningServer.Card("source", source, "target", target, "option", "Both", "addTimestamp", "true", "isPadesxlong", "true", "timestampUrl", SigningServer.TsaUrl));
            // All four files count as signed, the existing p7s included. The cast is needed
            // because the JSON numbers come back as dynamic.
            Assert.Equal(new[] { 4, 4, 0, 0 }, new[] { "TotalFileCount", "SignedFileCount", "FailedFileCount", "SkippedFileCount" }.Select(x => (int)done.Progress[x]));
            Assert.Equal("{}", done.Failed);
            // PDFs keep their names, c.txt gets ".p7s" appended, and d.p7s keeps its own name.
            Assert.Equal(new[] { "a.pdf", "b.pdf", "c.txt.p7s", "d.p7s" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(x => x));
            foreach (var pdf in new[] { "a.pdf", "b.pdf" }.Select(x => File.ReadAllBytes(Path.Combine(target, x))))
            {
                // Each long-term PDF must report two Valid results.
                Assert.Equal(2, Validate(pdf).SignatureValidationResults.Count(x => x.Result == SignatureValidationInfo.ValidationResultType.Valid));
                var dss = new PdfReader(pdf).Catalog.GetAsDict(new PdfName("DSS"));
                // The document security store in the catalog must hold two certificates.
                Assert.Equal(2, dss.GetAsArray(new PdfName("Certs")).Size);
            }
            foreach (var cades in new[] { "c.txt.p7s", "d.p7s" })
                Assert.NotEmpty(new CmsSignedData(File.ReadAllBytes(Path.Combine(target, cades))).GetSignerInfos().GetSigners());
        }

        [Fact]
        public void BulkRefusesTheSameFolderAndALongTermSignatureWithoutATimestamp()
        {
            var source = NewDir();
            File.WriteAllBytes(Path.Combine(source, "a.pdf"), MakePdf("bir"));
            // Both refusals come back straight from the bulk route as a JSON message, without a
            // tracker.
            var same = server.Post("pades/bulk", SigningServer.Card("source", source, "target", source, "option", "Both")).Json;
            Assert.Equal("Kaynak ve hedef dizin aynı olamaz.", same["message"]);
            // A separate new target keeps the missing timestamp as the only fault in this request.
            var longTerm = server.Post("pades/bulk", SigningServer.Card("source", source, "target", NewDir(), "option", "OnlyPAdES", "isPadesxlong", "true")).Json;
            Assert.Equal("PDF uzun dönemli imza atılabilmesi için zaman damgası eklenmelidir.", longTerm["message"]);
        }

        [Fact]
        public void BulkWithAWrongPinStopsWithTheLoginFailure()
        {
            var source = NewDir();
            File.WriteAllBytes(Path.Combine(source, "a.pdf"), MakePdf("bir"));
            File.WriteAllBytes(Path.Combine(source, "b.pdf"), MakePdf("iki"));
            // 0000 is not reader 1's PIN (1234), so the job ends with SmartCardLoginException and
            // nothing signed.
            var done = Bulk(SigningServer.Card("password", "0000", "source", source, "target", NewDir(), "option", "OnlyPAdES"));
            Assert.Equal("SmartCardLoginException", done.Progress["ExceptionName"]);
            Assert.Equal(0, done.Progress["SignedFileCount"]);
        }
    }
}
