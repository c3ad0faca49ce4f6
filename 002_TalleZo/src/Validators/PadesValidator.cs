/*
 * Validates every PAdES signature in a PDF by recomputing the digest over the file bytes each
 * signature covers and passing that digest, with the signature's CMS bytes, to ESignValidator.
 * ValidatePadesSignatures copies the input into a memory stream for PdfReader and lists the
 * signature fields. For each field it rewinds the caller's stream, reads the ranges named by the
 * ByteRange entry through PadesByteRangeInfo, hashes them with the signature's own digest
 * algorithm, and validates. All per-signature results, including Incomplete ones built from caught
 * exceptions, are merged into a PadesValidateResult. The caller's stream must be seekable, because
 * its Position is reset once per signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using TalleZo;
using tr.gov.tubitak.uekae.esya.api.signature;

namespace TalleZo.Validators
{
    /// <summary>
    /// Holds a PDF ByteRange of four numbers: start of the first signed range, its length, start of
    /// the second range, and its length.
    /// </summary>
    internal class PadesByteRangeInfo
    {
        public PadesByteRangeInfo(long[] rangeArray)
        {
            if (rangeArray == null || rangeArray.Length < 4)
            {
                throw new ArgumentException("ByteRange must contain four values.", nameof(rangeArray));
            }
            // Rejects negative values, sums that would overflow a long, and a first range that
            // runs past the start of the second. For example, [0, 100, 90, 50] fails because 0 +
            // 100 > 90.
            if (rangeArray[0] < 0 || rangeArray[1] < 0 || rangeArray[2] < 0 || rangeArray[3] < 0
                || rangeArray[1] > long.MaxValue - rangeArray[0]
                || rangeArray[0] + rangeArray[1] > rangeArray[2]
                || rangeArray[3] > long.MaxValue - rangeArray[2])
            {
                throw new ArgumentException("ByteRange values are out of range.", nameof(rangeArray));
            }
            StartIndex = rangeArray[0];
            SignatureStart = rangeArray[1];
            SignatureEnd = rangeArray[2];
            ReadAfterSignature = rangeArray[3];
        }

        public long StartIndex { get; }
        public long SignatureStart { get; }
        public long SignatureEnd { get; }
        public long ReadAfterSignature { get; }
        /// <summary>
        /// Exclusive end of the second range: [0, 100, 150, 50] gives 200.
        /// </summary>
        public long EndIndex => SignatureEnd + ReadAfterSignature;
    }

    public class PadesValidateResult : ESignValidateResult
    {
        public PadesValidateResult(IEnumerable<ESignValidateResult> resulstForMerge)
        {
            // The flattening is deferred, so the merged sequence is re-enumerated on every access.
            listResult = resulstForMerge.SelectMany(x => x.SignatureValidationResults);
        }

        public override IEnumerable<SignatureValidationInfo> SignatureValidationResults => listResult;
        /// <summary>
        /// Enumerable.All is true for an empty sequence, so a PDF with no signature fields reports
        /// valid.
        /// </summary>
        public override bool IsValid => listResult.All(x => x.Result == SignatureValidationInfo.ValidationResultType.Valid);
    }

    public class PadesValidator : ESignValidator
    {
        protected override ESignValidateResult Validate(Stream stream)
        {
            return ValidatePadesSignatures(stream);
        }

        private AcroFields GetAcroFields(PdfReader pdfReader)
        {
            return pdfReader.AcroFields;
        }

        private List<string> GetSignatureNames(AcroFields acroFields)
        {
            return acroFields.GetSignatureNames().ToList();
        }

        private PdfDictionary GetSignatureDictionary(AcroFields acroFields, string signatureName)
        {
            return acroFields.GetSignatureDictionary(signatureName);
        }

        private PdfPKCS7 GetPkcs7(AcroFields acroFields, string signatureName)
        {
            return acroFields.VerifySignature(signatureName);
        }

        private byte[] GetSignatureBytes(PdfDictionary signatureDictionary)
        {
            return signatureDictionary.GetAsString(PdfName.Contents).GetOriginalBytes();
        }

        private string GetSignatureDigestAlgorithm(PdfPKCS7 signaturePkcs7)
        {
            // Maps the signature's digest OID to the BouncyCastle algorithm name that
            // CalculateDigest expects.
            return DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(signaturePkcs7.DigestAlgorithmOid));
        }

        private PadesByteRangeInfo GetSignatureByteRangeInfo(PdfDictionary signatureDictionary)
        {
            return new PadesByteRangeInfo(signatureDictionary.GetAsArray(PdfName.Byterange).AsLongArray());
        }

        /// <summary>
        /// Copies the two signed ranges out of the stream, reading from its current position, which
        /// the caller resets to 0.
        /// </summary>
        private byte[] GetBytesForRecalculateHash(Stream stream, PadesByteRangeInfo rangeInfo)
        {
            using (var memoryStream = new MemoryStream())
            {
                byte[] buffer = new byte[1];
                long totalReadBytes = 0;
                int readBytes;
                while ((readBytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    totalReadBytes += readBytes;
                    // totalReadBytes is the 1-based count of the byte just read, so zero-based
                    // byte p is kept when StartIndex <= p < StartIndex + SignatureStart. With [0,
                    // 100, 150, 50], bytes 0 to 99 are kept.
                    bool inFirstRange = totalReadBytes > rangeInfo.StartIndex && totalReadBytes <= rangeInfo.StartIndex + rangeInfo.SignatureStart;
                    if (inFirstRange || totalReadBytes > rangeInfo.SignatureEnd)
                    {
                        // Second range: bytes from SignatureEnd up to, but not including, EndIndex
                        // are kept. With [0, 100, 150, 50], that is bytes 150 to 199, so 150 bytes
                        // are hashed in total, and reading stops at byte 200.
                        if (totalReadBytes > rangeInfo.EndIndex)
                        {
                            break;
                        }

                        memoryStream.Write(buffer, 0, readBytes);
                    }

                }

                return memoryStream.ToArray();
            }
        }

        private byte[] ReCalculateSignedDigest(Stream stream, PdfDictionary signatureDictionary, PdfPKCS7 signautrePkcs7)
        {
            var rangeInfo = GetSignatureByteRangeInfo(signatureDictionary);
            var signedPdfBytes = GetBytesForRecalculateHash(stream, rangeInfo);

            // Uses the digest algorithm named in the signature itself, so the recomputed hash can
            // be compared with the signed one.
            return DigestUtilities.CalculateDigest(GetSignatureDigestAlgorithm(signautrePkcs7), signedPdfBytes);
        }

        private ESignValidateResult ValidateSignelSignature(Stream pdfStream, AcroFields acroFields, string signatureName, PdfPKCS7 pkcs7)
        {
            var signatureDic = GetSignatureDictionary(acroFields, signatureName);
            // The Contents entry holds the CMS signature that ESignValidator parses.
            var signatureBytes = GetSignatureBytes(signatureDic);

            var calculatedDigest = ReCalculateSignedDigest(pdfStream, signatureDic, pkcs7);

            var validator = new ESignValidator();
            // The precomputed digest is given as context data, so the signature is checked against
            // the PDF bytes rather than against content embedded in the CMS.
            validator.SetContextData(new PdfValidationDigestContent(calculatedDigest));
            ESignValidateResult result = null;

            try
            {
                result = validator.ValidateFile(signatureBytes);
            }
            catch (Exception ex)
            {

                var exceptionError = new System.Text.StringBuilder();
                while (ex != null)
                {
                    // Messages are collected down the inner-exception chain, leaving out the
                    // library's generic default message text.
                    if (ex.Message != "Exception of type 'tr.gov.tubitak.uekae.esya.api.signature.SignatureException' was thrown.")
                    {
                        exceptionError.AppendLine(ex.Message);
                    }
                    ex = ex.InnerException;
                }
                var inCompleteResult = new ESignValidateResult();
                inCompleteResult.SignatureValidationResults = new SignatureValidationInfo[]
                {
                    new SignatureValidationInfo()
                    {
                        // The certificate comes from the first certificate in the PKCS7, so the
                        // failed signature can still be attributed to a signer.
                        Certificate = new Certificate(pkcs7.Certificates.FirstOrDefault()?.GetEncoded()),
                        Result = SignatureValidationInfo.ValidationResultType.Incomplete,
                         Message = exceptionError.ToString(),
                    }
                };
                result = inCompleteResult;
            }

            return result;
        }
        /// <summary>
        /// acroform alanındaki isim ve imzadan imzanın doğrulanması gerçekleştirilir.
        /// </summary>
        private ESignValidateResult ValidatePadesSignatures(Stream pdfStream)
        {
            ESignValidateResult validateResult = null;
            var signatureResults = new List<ESignValidateResult>();
            PdfReader pdfReader = null;
            MemoryStream memoryStream = null;
            try
            {
                //byte dizisi gönderildiğinde AcroFields∙GetSignatureNames∙Count kısmı 0 lama hatası veriyor. Bu hatanın düzelmesi için Reader sınıfına memory stream verilip bu akışın pozisyonu sıfırlanarak oluşan hata düzetlilmiştir.
                memoryStream = new MemoryStream();
                // PdfReader reads this copy, so the caller's stream stays free for the byte-range
                // reads below.
                extensions.CopyTo(pdfStream, memoryStream);
                memoryStream.Position= 0;

                pdfReader = new PdfReader(memoryStream);

                //Indirilen pdf'deki alan bilgilerini almamızı saglayan araçtır.
                AcroFields acroFields = GetAcroFields(pdfReader);

                //Pdf'deki aroForm bilgilerini kullanarak imza ekleme, okuma ve attırma işlemi yapar.
                //acroForm Location property are isimlerini almak için kullanılır.
                var signatureNames = GetSignatureNames(acroFields);
                foreach (var signatureName in signatureNames)
                {
                    var signatureDictionaryPkcs7 = GetPkcs7(acroFields, signatureName);

                    // Timestamp and ordinary signatures go through the same steps; each rewinds
                    // the stream because GetBytesForRecalculateHash reads from the current
                    // position.
                    if (signatureDictionaryPkcs7.IsTsp)
                    {
                        //signedPdfStream hashini hesaplamak için alınmıştır. işlemden sonra pdfstream byte dizisi resetlenmelidir.
                        pdfStream.Position = 0;
                        var result = ValidateSignelSignature(pdfStream, acroFields, signatureName, signatureDictionaryPkcs7);
                        signatureResults.Add(result);
                    }
                    else
                    {
                        pdfStream.Position = 0;
                        //signedPdfStream hashini hesaplamak için alınmıştır. işlemden sonra pdfstream byte dizisi resetlenmelidir.
                        var result = ValidateSignelSignature(pdfStream, acroFields, signatureName, signatureDictionaryPkcs7);
                        signatureResults.Add(result);
                    }
                }

                // Results are added in the order GetSignatureNames returns the fields.
                validateResult = new PadesValidateResult(signatureResults);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The reader and the copy are closed even when validation throws; the caller's
                // stream is left open.
                if (pdfReader != null)
                {
                    pdfReader.Close();
                }
                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
            }
            return validateResult;
        }


    }
}
