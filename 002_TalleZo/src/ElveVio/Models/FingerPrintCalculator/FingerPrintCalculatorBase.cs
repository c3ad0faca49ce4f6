/*
 * Replaces the mobile connector's signing step so that it records the data to be signed and
 * returns it unchanged, as if it were the signature. FingerPrintCalculator reads the recorded
 * value afterwards.
 */
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.infra.mobile;

using TalleZo;

namespace ElveVio.Models.FingerPrintCalculator
{
    public class FingerPrintCalculatorBase : MobileSignerConnector
    {
        internal byte[] fingerPrintValue { get; private set; }

        public FingerPrintCalculatorBase(string phone, Operator gsmOperator) : base(phone, gsmOperator)
        {
        }

        public override byte[] sign(byte[] dataToBeSigned, SigningMode aMode, UserIdentifier aUserID, ECertificate aSigningCert, string informativeText, string aSigningAlg, IAlgorithmParameterSpec aParams = null)
        {
            // Overwritten on every call. The base implementation is not called, so no request
            // leaves this method.
            fingerPrintValue = dataToBeSigned;
            return fingerPrintValue;
        }

        public override ECertificate getSigningCert()
        {
            // No certificate is supplied; callers get null.
            return null;
        }
    }
}
