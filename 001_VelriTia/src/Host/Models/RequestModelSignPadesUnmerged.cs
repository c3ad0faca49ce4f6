/*
 * Signs the uploaded PDF through PdfSigner.SignPdfUnmerged with the request's terminal index,
 * certificate serial and password, then returns the stream as bytes, without any page, rectangle
 * or timestamp options.
 */
using TalleZo;
using System.Linq;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignPadesUnmerged : RequestModelSign
    {
        public RequestModelSignPadesUnmerged(HttpListenerRequest req)
            :base(req)
        {

        }

        public RequestModelSignPadesUnmerged(HttpListenerRequest req, System.IO.MemoryStream inputStream)
                            : base(req, inputStream)
        {

        }

        public override byte[] GetSignedContent()
        {
            return PdfSigner.SignPdfUnmerged(this.File.GetStream(), this.TerminalIndex, this.CertificateSerialNumber, this.Password).ToArray();
        }
    }
}
