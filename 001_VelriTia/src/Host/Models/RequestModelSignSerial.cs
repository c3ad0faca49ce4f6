/*
 * Adds a serial signature by calling SignSerial on the signer from getSigner, using the request's
 * password, terminal index, certificate serial and SignatureType.
 */
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignSerial : RequestModelSign
    {
        public RequestModelSignSerial(HttpListenerRequest req)
            :base(req)
        {

        }

        public override byte[] GetSignedContent()
        {
            var signer = getSigner();
            return signer.SignSerial(this.Password, this.TerminalIndex, this.CertificateSerialNumber, this.SignatureType);
        }
    }
}
