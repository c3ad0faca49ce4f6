/*
 * Lets the library build a signature whose value was computed elsewhere. Sign ignores the data it
 * is given and returns the bytes passed to the constructor.
 */
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.asn.x509;

namespace TalleZo
{
    /// <summary>
    /// the signature process is out of the eimza kütüphanesi
    /// </summary>
    public class PseudoSigner : BaseSigner
    {
        private byte[] _signatureValue;

        public PseudoSigner(byte[] signatureValue)
        {
            _signatureValue = signatureValue;
        }

        public virtual IAlgorithmParameterSpec getAlgorithmParameterSpec()
        {
            return null;
        }


        /// <summary>
        /// The stored value must therefore be an RSA signature with SHA-256 over exactly the data
        /// the library asks to sign, or the signature will not verify.
        /// </summary>
        public virtual string getSignatureAlgorithmStr()
        {
            return "RSA-with-SHA256";
        }

        public byte[] sign(byte[] aData)
        {
            return _signatureValue;
        }


    }
}
