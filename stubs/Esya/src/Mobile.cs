// Stand-in for the ESYA e-signature API (mobile signature), written from this project's callers only.
// The operator service is reached through the connector the caller hands in.
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.asn.cms;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.asn.cms;

namespace tr.gov.tubitak.uekae.esya.api.infra.mobile
{
    public interface UserIdentifier { }

    public enum Operator { TURKCELL, AVEA, VODAFONE }

    public enum SigningMode { SIGNHASH }

    public class MultiSignResult { }

    public class PhoneNumberAndOperator : UserIdentifier
    {
        private readonly string phoneNumber;
        private readonly Operator gsmOperator;
        public PhoneNumberAndOperator(string phoneNumber, Operator gsmOperator) { this.phoneNumber = phoneNumber; this.gsmOperator = gsmOperator; }
        public string getPhoneNumber() => phoneNumber;
        public Operator getOperator() => gsmOperator;
    }

    public interface MSSPClientConnector
    {
        void setCertificateInitials(UserIdentifier aUserID);
        byte[] sign(byte[] dataToBeSigned, SigningMode aMode, UserIdentifier aUserID, ECertificate aSigningCert, string informativeText, string aSigningAlg, IAlgorithmParameterSpec aParams);
        List<MultiSignResult> sign(List<byte[]> dataToBeSigned, SigningMode aMode, UserIdentifier aUserID, ECertificate aSigningCert, List<string> informativeText, string aSigningAlg, IAlgorithmParameterSpec aParams);
        ECertificate getSigningCert();
        SigningCertificate getSigningCertAttr();
        SigningCertificateV2 getSigningCertAttrv2();
        ESignerIdentifier getSignerIdentifier();
        DigestAlg getDigestAlg();
    }

    /// <summary>Signs through the operator: the hash of the data is sent to the subscriber's phone.</summary>
    public class MobileSigner : BaseSigner
    {
        private readonly MSSPClientConnector connector;
        private readonly UserIdentifier userId;
        private ECertificate certificate;
        private readonly string informativeText;
        private readonly string signingAlg;
        private readonly IAlgorithmParameterSpec parameters;

        public MobileSigner(MSSPClientConnector connector, UserIdentifier userId, ECertificate certificate, string informativeText, string signingAlg, IAlgorithmParameterSpec parameters)
        {
            this.connector = connector;
            this.userId = userId;
            this.certificate = certificate;
            this.informativeText = informativeText;
            this.signingAlg = signingAlg;
            this.parameters = parameters;
        }

        /// <summary>The certificate given, else the one the connector reports for the subscriber.</summary>
        public ECertificate getSigningCertificate() => certificate ?? (certificate = connector.getSigningCert());

        public byte[] sign(byte[] aData)
        {
            var hash = SignatureAlg.fromName(signingAlg).DigestAlg.digest(aData);
            return connector.sign(hash, SigningMode.SIGNHASH, userId, certificate, informativeText, signingAlg, parameters);
        }

        public string getSignatureAlgorithmStr() => signingAlg;

        public IAlgorithmParameterSpec getAlgorithmParameterSpec() => parameters;
    }
}
