/*
 * Adds a parallel signature: it takes the signer from getSigner, inherited through
 * RequestModelSignSerial, and calls SignParallel with the card settings and SignatureType.
 */
using TalleZo;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignParallel : RequestModelSignSerial
    {
        public RequestModelSignParallel(HttpListenerRequest req)
            :base(req)
        {

        }

        public override byte[] GetSignedContent()
        {
            var signer = getSigner();
            return signer.SignParallel(this.Password, this.TerminalIndex, this.CertificateSerialNumber, this.SignatureType);
        }
    }
}
