using System.ServiceModel;
using MobileOperator = tr.gov.tubitak.uekae.esya.api.infra.mobile.Operator;

namespace TalleZo.MobileSignatureService
{
    /// <summary>
    /// Contract of the operator's mobile signature SOAP 1.1 service (ASMX style, namespace
    /// http://Solrafen/MobileSigner). The operator is sent as its integer value
    /// (TURKCELL = 0, AVEA = 1, VODAFONE = 2). Certificate, attribute and identifier results are
    /// Base64 DER; getDigestAlg returns an algorithm name such as "SHA-256".
    /// </summary>
    [ServiceContract(Namespace = "http://Solrafen/MobileSigner", ConfigurationName = "MobileSignatureService.MobileSignatureServiceSoap")]
    public interface MobileSignatureServiceSoap
    {
        [OperationContract(Action = "http://Solrafen/MobileSigner/setCertificateInitials", ReplyAction = "*")]
        void setCertificateInitials(string phoneNumber, int iOperator);

        [OperationContract(Action = "http://Solrafen/MobileSigner/SignHash", ReplyAction = "*")]
        string SignHash(string hashForSign64, string displayText, string phoneNumber, int iOperator);

        [OperationContract(Action = "http://Solrafen/MobileSigner/getSigningCert", ReplyAction = "*")]
        string getSigningCert(int iOperator);

        [OperationContract(Action = "http://Solrafen/MobileSigner/getSigningCertAttr", ReplyAction = "*")]
        string getSigningCertAttr(int iOperator);

        [OperationContract(Action = "http://Solrafen/MobileSigner/getSigningCertAttrv2", ReplyAction = "*")]
        string getSigningCertAttrv2(int iOperator);

        [OperationContract(Action = "http://Solrafen/MobileSigner/getSignerIdentifier", ReplyAction = "*")]
        string getSignerIdentifier(int iOperator);

        [OperationContract(Action = "http://Solrafen/MobileSigner/getDigestAlg", ReplyAction = "*")]
        string getDigestAlg(int iOperator);
    }

    /// <summary>Client of the single endpoint for this contract in the application configuration.</summary>
    public partial class MobileSignatureServiceSoapClient : ClientBase<MobileSignatureServiceSoap>
    {
        public void setCertificateInitials(string phoneNumber, int iOperator)
        {
            base.Channel.setCertificateInitials(phoneNumber, iOperator);
        }

        public string SignHash(string hashForSign64, string displayText, string phoneNumber, int iOperator)
        {
            return base.Channel.SignHash(hashForSign64, displayText, phoneNumber, iOperator);
        }

        // The operator is sent as its integer value.

        public string getSigningCert(MobileOperator gsmOperator)
        {
            return base.Channel.getSigningCert((int)gsmOperator);
        }

        public string getSigningCertAttr(MobileOperator gsmOperator)
        {
            return base.Channel.getSigningCertAttr((int)gsmOperator);
        }

        public string getSigningCertAttrv2(MobileOperator gsmOperator)
        {
            return base.Channel.getSigningCertAttrv2((int)gsmOperator);
        }

        public string getSignerIdentifier(MobileOperator gsmOperator)
        {
            return base.Channel.getSignerIdentifier((int)gsmOperator);
        }

        public string getDigestAlg(MobileOperator gsmOperator)
        {
            return base.Channel.getDigestAlg((int)gsmOperator);
        }
    }
}
