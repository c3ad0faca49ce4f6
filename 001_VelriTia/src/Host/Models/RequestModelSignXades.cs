/*
 * Signs uploaded XML as XAdES through XmlSigner.Sign, passing the whitespace flag and
 * SignatureReferenceTag. A timestamp is requested only when SignatureType is XadesT.
 */
using TalleZo;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;
using System.Linq;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignXades : RequestModelSign
    {
        public bool PreserveWhitespace { get; set; } = true;

        public RequestModelSignXades(HttpListenerRequest req)
            :base(req)
        {

        }

        public RequestModelSignXades(HttpListenerRequest req, System.IO.MemoryStream inputStream)
            : base(req, inputStream)
        {

        }

        public string SignatureReferenceTag
        {
            get
            {
                // A missing or blank signatureReferenceTag falls back to "oa:Signature".
                string result = GetValue("signatureReferenceTag");
                if(string.IsNullOrWhiteSpace(result))
                {
                    result = "oa:Signature";
                }
                return result;
            }
        }

        public override byte[] GetSignedContent()
        {
            var signer = new XmlSigner();
            var content = this.File.GetStream();
            // The config is built on every call from TimestampUrl with SHA256, but the boolean
            // argument below decides whether the signer uses it, and it is true only for XadesT.
            var timestampConfig = new TimestampConfig(this.TimestampUrl, "0", "1234567890", tr.gov.tubitak.uekae.esya.api.crypto.alg.DigestAlg.SHA256);

            return signer.Sign(content, this.TerminalIndex, this.CertificateSerialNumber, this.Password, this.PreserveWhitespace, this.SignatureReferenceTag,
                (this.SignatureType == ESignatureTypes.XadesT), timestampConfig).ToArray();
        }
    }
}
