/*
 * Adds a certificate serial number, read from certificateNumber, and resolves the matching
 * signature certificate through the inherited Terminal; each read of Certificate repeats the
 * lookup.
 */
using TalleZo;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelCertificate : RequestModelTerminal
    {
        public RequestModelCertificate(HttpListenerRequest req) : base(req) { }
        public RequestModelCertificate(HttpListenerRequest req, System.IO.MemoryStream inputStream) : base(req, inputStream) { }
        public string CertificateSerialNumber => GetValue("certificateNumber");

        public Certificate Certificate => Terminal.GetSignatureCertificate(CertificateSerialNumber);
    }
}
