using System.IO;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using tr.gov.tubitak.uekae.esya.api.asn.cms;

namespace TalleZo
{
    /// <summary>
    /// PDF (PAdES) imzalama.
    /// </summary>
    public class PdfSigner
    {
        public static MemoryStream SignPdf(Stream content, long terminalIndex, string certificateSerial, string password, bool addESignedText, Rectangle location, int page)
        {
            throw new System.NotImplementedException();
        }

        public static MemoryStream SignPdfUnmerged(Stream content, long terminalIndex, string certificateSerial, string password)
        {
            throw new System.NotImplementedException();
        }

        public static MemoryStream AddTimestamp(MemoryStream signedPdf, ITSAClient timestampClient)
        {
            throw new System.NotImplementedException();
        }

        public static MemoryStream AddLtv(MemoryStream pdf)
        {
            throw new System.NotImplementedException();
        }
    }
}
