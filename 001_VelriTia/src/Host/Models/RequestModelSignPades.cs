/*
 * Signs an uploaded PDF as PAdES through PdfSigner. The signature page, an optional rectangle and
 * the signed-text flag are read from request values. When SignatureType is T, CadesC or CadesA, a
 * timestamp from TimestampUrl is added through PdfSigner.AddTimestamp before the bytes are
 * returned.
 */
using TalleZo;
using iTextSharp.text.pdf.security;
using System;
using System.Linq;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignPades : RequestModelSign
    {
        public RequestModelSignPades(HttpListenerRequest req)
            :base(req)
        {

        }

        public RequestModelSignPades(HttpListenerRequest req, System.IO.MemoryStream inputStream) : base(req, inputStream)
        {
        }

        public bool AddESignedText
        {
            get
            {
                // Boolean.TryParse ignores case, so "true" or "TRUE" give true, while a missing
                // value, "yes" or "1" give false.
                bool result = false;
                if(Boolean.TryParse(GetValue("addESignedText"), out result))
                {
                    return result;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Imza konulacak sayfa numarasıdır. Varsayılan ilk sayfa (0 değil 1).
        /// </summary>
        public int Page
        {
            get
            {
                // For example, "3" gives 3 and a missing or non-numeric value gives 1. "0" and
                // negative numbers parse and are returned unchanged, because no range check is
                // made.
                int result = 1;
                if (Int32.TryParse(GetValue("page"), out result))
                {
                    return result;
                }
                else
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Karenin konumunu verir
        /// </summary>
        public iTextSharp.text.Rectangle Location
        {
            get
            {
                // All four corners must parse, otherwise the result is null and is passed to
                // SignPdf as is. Single.TryParse uses the current culture for the decimal
                // separator. For example, llx 36, lly 36, urx 236 and ury 96 give a box 200 wide
                // and 60 high.
                float llx, lly, urx, ury;
                if (!Single.TryParse(GetValue("llx"), out llx))
                {
                    return null;
                }

                if (!Single.TryParse(GetValue("lly"), out lly))
                {
                    return null;
                }

                if (!Single.TryParse(GetValue("urx"), out urx))
                {
                    return null;
                }

                if (!Single.TryParse(GetValue("ury"), out ury))
                {
                    return null;
                }

                return new iTextSharp.text.Rectangle(llx, lly, urx, ury);
            }
        }

        public override byte[] GetSignedContent()
        {
            var contentStream = this.File.GetStream();
            var location = this.Location;
            var ms = PdfSigner.SignPdf(contentStream, this.TerminalIndex, this.CertificateSerialNumber, this.Password, this.AddESignedText, location, this.Page);

            if(this.SignatureType == ESignatureTypes.T || this.SignatureType == ESignatureTypes.CadesC || this.SignatureType == ESignatureTypes.CadesA)
            {
                // No TSA username or password is sent. The 4096 bytes are reserved for the
                // timestamp token, and SHA256 is the digest used for the request.
                var client = new TSAClientBouncyCastle(this.TimestampUrl, null, null, 4096, "SHA256");
                ms = PdfSigner.AddTimestamp(ms, client);
            }

            return ms.ToArray();             
        }
    }
}
