/*
 * Connects the signing library's mobile signature connector interface to a SOAP client of a mobile
 * signature service. Each connector owns one client, created in its constructor, and fixes the
 * phone number and operator it acts for; the caller closes Client when finished. Signing sends a
 * base64 hash together with a text to show and decodes the base64 reply. The certificate and
 * attribute getters ask the service by operator and decode base64 DER into library objects. Only
 * hash signing of a single item is supported.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using TalleZo.MobileSignatureService;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.asn.cms;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.asn.pkcs8;
using tr.gov.tubitak.uekae.esya.api.crypto;
using tr.gov.tubitak.uekae.esya.api.infra.mobile;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using ERSAPrivateKey = tr.gov.tubitak.uekae.esya.asn.pkcs1.RSAPrivateKey;
using ESigningCertificate = tr.gov.tubitak.uekae.esya.api.asn.cms.ESigningCertificate;
using EAttribute = tr.gov.tubitak.uekae.esya.api.cmssignature.attribute.EAttribute;
using SigningCertificate = tr.gov.tubitak.uekae.esya.asn.cms.SigningCertificate;
using ESigningCertificateV2 = tr.gov.tubitak.uekae.esya.api.asn.cms.ESigningCertificateV2;
using SigningCertificateV2 = tr.gov.tubitak.uekae.esya.asn.cms.SigningCertificateV2;


namespace TalleZo
{
    public class MobileSignerConnector : MSSPClientConnector
    {
        public MobileSignatureServiceSoapClient Client { get; }
        public PhoneNumberAndOperator PhoneNumberAndOperator { get; }

        public MobileSignerConnector(String phone, Operator gsmOperator)
        {
            PhoneNumberAndOperator = new PhoneNumberAndOperator(phone, gsmOperator);
            Client = new MobileSignatureServiceSoapClient();
        }

        public MobileSignerConnector(PhoneNumberAndOperator phoneNumberAndOperator)
        {
            PhoneNumberAndOperator = phoneNumberAndOperator;
            Client = new MobileSignatureServiceSoapClient();
        }

        public void setCertificateInitials(UserIdentifier aUserID)
        {

            // Throws InvalidCastException for any UserIdentifier that isn't a
            // PhoneNumberAndOperator.
            PhoneNumberAndOperator userId = (PhoneNumberAndOperator)aUserID;

            // The operator is sent as its numeric value.
            Client.setCertificateInitials(userId.getPhoneNumber(), (int)userId.getOperator());
        }

        public virtual byte[] sign(byte[] dataToBeSigned, SigningMode aMode, UserIdentifier aUserID, ECertificate aSigningCert, String informativeText, String aSigningAlg, IAlgorithmParameterSpec algorithmParameterSpec = null)
        {
            // Only a hash is accepted, so the library must call this in SIGNHASH mode. Any other
            // mode throws before the service is contacted.
            if (aMode != SigningMode.SIGNHASH)
            {
                throw new Exception("Unsuported signing mode. Only SIGNHASH supported.");
            }

            string dataToBeSigned_Base64dSigned = Convert.ToBase64String(dataToBeSigned);
            // The phone and operator come from the connector's own property, so the identifier
            // given to the constructor decides whose phone is asked.
            string _sonuc = Client.SignHash(dataToBeSigned_Base64dSigned, informativeText, PhoneNumberAndOperator.getPhoneNumber(), (int)PhoneNumberAndOperator.getOperator());

            if (_sonuc != null)
            {
                // A null reply gives null. A reply that isn't valid base64 makes FromBase64String
                // throw FormatException.
                return Convert.FromBase64String(_sonuc);
            }
            return null;
        }


        public virtual ECertificate getSigningCert()
        {
            // Each call asks the service again; nothing is cached.
            return new ECertificate(Convert.FromBase64String(Client.getSigningCert(PhoneNumberAndOperator.getOperator())));
        }

        public SigningCertificate getSigningCertAttr()
        {
            return new ESigningCertificate(Convert.FromBase64String(Client.getSigningCertAttr(PhoneNumberAndOperator.getOperator()))).getObject();
        }

        public SigningCertificateV2 getSigningCertAttrv2()
        {
            return new ESigningCertificateV2(Convert.FromBase64String(Client.getSigningCertAttrv2(PhoneNumberAndOperator.getOperator()))).getObject();
        }

        public ESignerIdentifier getSignerIdentifier()
        {
            return new ESignerIdentifier(Convert.FromBase64String(Client.getSignerIdentifier(PhoneNumberAndOperator.getOperator())));
        }

        public DigestAlg getDigestAlg()
        {
            // The service returns an algorithm name, which DigestAlg.fromName turns into the
            // library object.
            return (DigestAlg.fromName(Client.getDigestAlg(PhoneNumberAndOperator.getOperator())));
        }


        public List<MultiSignResult> sign(List<Byte[]> dataToBeSigned,
                 SigningMode aMode,
                 UserIdentifier aUserID,
                 ECertificate aSigningCert,
                 List<string> informativeText,
                 String aSigningAlg,
                 IAlgorithmParameterSpec aParams
                )
        {
            // Any multi-item request throws.
            throw new NotSupportedException("Multiple signing is not supported.");
        }

    }
}
