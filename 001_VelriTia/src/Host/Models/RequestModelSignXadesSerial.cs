/*
 * Signs an uploaded XML file in serial mode. GetSignedContent reads the posted stream and passes
 * the terminal index, certificate serial, password, whitespace setting and reference tag to
 * XmlSigner.SignSerial with no timestamp configuration.
 */
using HttpMultipartParser;
using TalleZo;
using System.IO;
using System.Net;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;

namespace VelriTia.Host.Models
{
    public class RequestModelSignXadesSerial : RequestModelSign
    {
        public RequestModelSignXadesSerial(HttpListenerRequest req) : base(req) { }

        public RequestModelSignXadesSerial(HttpListenerRequest req, MemoryStream inputStream) : base(req, inputStream) { }

        /// <summary>
        /// Whitespace is preserved and oa:Signature is the reference tag by default; set these
        /// before calling GetSignedContent to change them.
        /// </summary>
        public bool PreserveWhitespace { get; set; } = true;

        public string SignatureReferenceTag { get; set; } = "oa:Signature";

        public override byte[] GetSignedContent()
        {
            var signer = new XmlSigner();
            var inFile = File.GetStream();
            TimestampConfig timestampConfig = null;
            return signer.SignSerial(inFile, TerminalIndex, CertificateSerialNumber, Password, PreserveWhitespace, SignatureReferenceTag, false, timestampConfig).ToArray();
        }
    }
}
