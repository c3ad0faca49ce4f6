using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using tr.gov.tubitak.uekae.esya.api.asn.cms;
using tr.gov.tubitak.uekae.esya.api.common.crypto;

namespace TalleZo
{
    /// <summary>
    /// PDF (PAdES) imzalama.
    /// </summary>
    public class PdfSigner
    {
        /// <summary>
        /// Signs the PDF with the card as a new revision (earlier signatures stay valid). The signature is
        /// visible at location on the given page (1 is the first) when a location is given.
        /// </summary>
        public static MemoryStream SignPdf(Stream content, long terminalIndex, string certificateSerial, string password, bool addESignedText, Rectangle location, int page)
        {
            Licence.CheckLicence(Licence.LicenceModules.PAdES);
            Terminal terminal = null;
            Certificate certificate = null;
            XmlSigner.Prepeare(terminalIndex, certificateSerial, password, out terminal, out certificate);

            try
            {
                var algorithm = SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256);
                var signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, algorithm);
                var x509 = new X509CertificateParser().ReadCertificate(certificate.SignatureCertificate.getBytes());

                var output = new MemoryStream();
                var stamper = PdfStamper.CreateSignature(new PdfReader(content), output, '\0', null, true);
                var appearance = stamper.SignatureAppearance;
                appearance.Location = AppSettings.PDFSigner.SignLocation;
                if (location != null)
                {
                    appearance.SetVisibleSignature(location, page, null);
                    appearance.Acro6Layers = true;
                    if (addESignedText)
                    {
                        appearance.Layer2Font = new Font(BaseFont.CreateFont(BaseFont.HELVETICA, "Cp1254", BaseFont.NOT_EMBEDDED), 8);
                        appearance.Layer2Text = $"{certificate.OwnerName}\n{appearance.SignDate:dd.MM.yyyy HH:mm:ss}\nElektronik olarak imzalanmıştır.";
                    }
                }

                var keyAlgorithm = algorithm.Substring(0, algorithm.IndexOf("-with-", StringComparison.Ordinal));
                MakeSignature.SignDetached(appearance, new CardSignature(signer, keyAlgorithm), new[] { x509 }, null, null, null, 0, CryptoStandard.Cades);
                return new MemoryStream(output.ToArray());
            }
            finally
            {
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
            }
        }

        /// <summary>
        /// The signature (CMS) of the prepared document, without the document it was merged into.
        /// </summary>
        public static MemoryStream SignPdfUnmerged(Stream content, long terminalIndex, string certificateSerial, string password)
        {
            var signed = SignPdf(content, terminalIndex, certificateSerial, password, false, null, 1);
            var fields = new PdfReader(signed.ToArray()).AcroFields;
            var contents = fields.GetSignatureDictionary(fields.GetSignatureNames().Last()).GetAsString(PdfName.Contents).GetOriginalBytes();
            // Contents is padded with zeros after the CMS; only the CMS itself is returned.
            return new MemoryStream(new Asn1InputStream(contents).ReadObject().GetEncoded());
        }

        /// <summary>
        /// Adds a document timestamp (ETSI.RFC3161) from the given client as a new revision over the whole
        /// signed PDF.
        /// </summary>
        public static MemoryStream AddTimestamp(MemoryStream signedPdf, ITSAClient timestampClient)
        {
            Licence.CheckLicence(Licence.LicenceModules.PAdES);
            var output = new MemoryStream();
            var stamper = PdfStamper.CreateSignature(new PdfReader(signedPdf.ToArray()), output, '\0', null, true);
            MakeSignature.SignExternalContainer(stamper.SignatureAppearance, new DocumentTimestamp(timestampClient), timestampClient.GetTokenSizeEstimate());
            return new MemoryStream(output.ToArray());
        }

        /// <summary>
        /// Adds a DSS (document security store) with the certificates of every signature and timestamp of
        /// the PDF as a new revision. No revocation data is added: no OCSP or CRL service is at hand.
        /// </summary>
        public static MemoryStream AddLtv(MemoryStream pdf)
        {
            Licence.CheckLicence(Licence.LicenceModules.PAdES);
            var reader = new PdfReader(pdf.ToArray());
            var output = new MemoryStream();
            var stamper = new PdfStamper(reader, output, '\0', true);
            var fields = reader.AcroFields;
            var certificates = new PdfArray();
            foreach (var certificate in fields.GetSignatureNames().SelectMany(x => fields.VerifySignature(x).Certificates).Distinct())
            {
                certificates.Add(stamper.Writer.AddToBody(new PdfStream(certificate.GetEncoded())).IndirectReference);
            }

            var dss = new PdfDictionary();
            dss.Put(new PdfName("Certs"), certificates);
            reader.Catalog.Put(new PdfName("DSS"), stamper.Writer.AddToBody(dss).IndirectReference);
            stamper.MarkUsed(reader.Catalog);
            stamper.Close();
            return new MemoryStream(output.ToArray());
        }

        /// <summary>The card's signer as iTextSharp's external signature; it hashes (SHA-256) and signs.</summary>
        private class CardSignature : IExternalSignature
        {
            private readonly BaseSigner signer;
            private readonly string keyAlgorithm;

            public CardSignature(BaseSigner signer, string keyAlgorithm)
            {
                this.signer = signer;
                this.keyAlgorithm = keyAlgorithm;
            }

            public string GetHashAlgorithm() => "SHA-256";
            public string GetEncryptionAlgorithm() => keyAlgorithm;
            public byte[] Sign(byte[] message) => signer.sign(message);
        }

        /// <summary>An RFC 3161 token over the signed byte ranges, as the Contents of a DocTimeStamp.</summary>
        private class DocumentTimestamp : IExternalSignatureContainer
        {
            private readonly ITSAClient client;

            public DocumentTimestamp(ITSAClient client) { this.client = client; }

            public byte[] Sign(Stream data)
            {
                var digest = client.GetMessageDigest();
                return client.GetTimeStampToken(iTextSharp.text.pdf.security.DigestAlgorithms.Digest(data, digest));
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.Put(PdfName.TYPE, new PdfName("DocTimeStamp"));
                signDic.Put(PdfName.Filter, PdfName.AdobePpklite);
                signDic.Put(PdfName.Subfilter, new PdfName("ETSI.RFC3161"));
            }
        }
    }
}
