/*
 * Holds the options for XAdES guarantee signing on top of the shared request data of
 * RequestModelSign, and signs the uploaded XML through XmlSigner.SignGuarantee. By default
 * whitespace is preserved and the canonicalization method is the one named by the URI in
 * CannonnicalizationMetod. GetSignedContent reads these settings at call time, so they must be set
 * before it runs.
 */
using TalleZo;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignGuaranteeXades : RequestModelSign
    {
        private tr.gov.tubitak.uekae.esya.api.xmlsignature.config.TimestampConfig _timestampConfig;

        public bool PreserveWhitespace { get; set; } = true;

        public bool Upgrade { get; set; } = true;

        public String CannonnicalizationMetod { get; set; } = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

        public string TimeStampUserId { get; set; } = "";
        public string TimeStampPassword { get; set; } = "";
        public string TimeStampDigestAlgorithm { get; set; } = "SHA-256";

        public RequestModelSignGuaranteeXades(HttpListenerRequest req)
            : base(req)
        {

        }

        public RequestModelSignGuaranteeXades(HttpListenerRequest req, MemoryStream inputStream) : base(req, inputStream)
        {

        }
        public string TimeStampHost { get; set; }

        public tr.gov.tubitak.uekae.esya.api.xmlsignature.config.TimestampConfig TimestampConfig
        {
            get
            {
                // The config is built on first read and then cached, so later changes to
                // TimeStampHost, the credentials or TimeStampDigestAlgorithm do not reach a config
                // that already exists. DigestAlg.fromName resolves the algorithm name, which is
                // "SHA-256" unless changed.
                if (_timestampConfig == null)
                {
                    _timestampConfig = new tr.gov.tubitak.uekae.esya.api.xmlsignature.config.TimestampConfig(TimeStampHost, TimeStampUserId, TimeStampPassword, tr.gov.tubitak.uekae.esya.api.crypto.alg.DigestAlg.fromName(TimeStampDigestAlgorithm));
                }

                return _timestampConfig;
            }
        }

        public override byte[] GetSignedContent()
        {
            var signer = new XmlSigner();
            var content = this.File.GetStream();

            return signer.SignGuarantee(content, this.TerminalIndex, this.CertificateSerialNumber, this.Password, PreserveWhitespace,
                tr.gov.tubitak.uekae.esya.api.xmlsignature.C14nMethod.resolve(CannonnicalizationMetod)).ToArray();
        }
    } 
}
