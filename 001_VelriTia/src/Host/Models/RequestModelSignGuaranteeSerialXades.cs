/*
 * Produces a serial XAdES guarantee signature. It reuses the whitespace and canonicalization
 * settings inherited from RequestModelSignGuaranteeXades and changes only the XmlSigner call,
 * passing the uploaded file stream, terminal index, certificate serial and password.
 */
using TalleZo;
using System.Linq;
using System.Net;
using System.IO;

namespace VelriTia.Host.Models
{
    public class RequestModelSignGuaranteeSerialXades : RequestModelSignGuaranteeXades
    {
        public RequestModelSignGuaranteeSerialXades(HttpListenerRequest req)
            : base(req)
        {

        }

        public RequestModelSignGuaranteeSerialXades(HttpListenerRequest req, MemoryStream inputStream) : base(req, inputStream)
        {

        }
        public override byte[] GetSignedContent()
        {
            var signer = new XmlSigner();
            var content = this.File.GetStream();
            // CannonnicalizationMetod holds a URI string, and C14nMethod.resolve turns it into the
            // library's canonicalization object before signing.
            return signer.SignSerialGuarantee(content, this.TerminalIndex, this.CertificateSerialNumber, this.Password, PreserveWhitespace,
                tr.gov.tubitak.uekae.esya.api.xmlsignature.C14nMethod.resolve(CannonnicalizationMetod)).ToArray();
        }
    }
}
