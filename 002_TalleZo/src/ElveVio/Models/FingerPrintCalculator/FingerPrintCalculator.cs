/*
 * Captures the bytes a mobile signer is asked to sign for a given content digest and derives a
 * fingerprint from them. The constructor places the base64 digest into a BaseSignedData and wires
 * a MobileSigner to a FingerPrintCalculatorBase, whose sign override only records what it
 * receives. GetFingerPrint adds a BES signer to trigger that call, then reads the recorded bytes.
 * GetFingerPrintHexString hashes those bytes with SHA-256 and formats the result as hex.
 */
using System;
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.asn.profile;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.infra.mobile;
using TalleZo;

namespace ElveVio.Models.FingerPrintCalculator
{
    public class FingerPrintCalculator
    {
        private BaseSignedData _bs;

        private ECertificate _signerCert;

        private MobileSigner _mobileSigner;

        private Dictionary<string, object> _params;

        private bool _isP4;

        private DateTime? _signingTime;

        readonly FingerPrintCalculatorBase calculatorBase;

        /// <param name="isP4">İşaretlemeyi açıp kapatır.</param>
        public FingerPrintCalculator(PhoneNumberAndOperator phoneNumberAndOperator,string contentHashData, Dictionary<string, object> params_, bool isP4,DateTime? signDateTime)
        {
            this.calculatorBase = new FingerPrintCalculatorBase(phoneNumberAndOperator.getPhoneNumber(), phoneNumberAndOperator.getOperator());
            // contentHashData must be the base64 text of a digest that was already computed;
            // malformed text throws FormatException here.
            var content = new ContentFileDigest(Convert.FromBase64String(contentHashData));

            _bs = new BaseSignedData();
            _bs.addContent(content.SignableContent, false);

            //Sertifikanin operatorunu aliyoruz
            calculatorBase.setCertificateInitials(phoneNumberAndOperator);

            _mobileSigner = new MobileSigner(this.calculatorBase, phoneNumberAndOperator, _signerCert, string.Empty, SignatureAlg.RSA_SHA256.getName(), null);                    

            _params = params_;
            _isP4 = isP4;
            _signingTime = signDateTime;
        }

        [Obsolete("Bunun yerine GetFingerPrintHexString() metodunu kullan, direkt olarak gösterilebilir fingerprint değerini elde edersin.")]
        public byte[] GetFingerPrint()
        {
            try
            {
                ESignAttributes _eSignAttributes = null;

                // Attributes are built only when needed. With no P4 marking and no signing time,
                // null is passed as the attribute list.
                if (_isP4 || _signingTime.HasValue)
                {
                    _eSignAttributes = new ESignAttributes();

                    if (_isP4)
                        _eSignAttributes.OptionalSignAttributes.Add(new SignaturePolicyIdentifierAttr(TurkishESigProfile.P4_1));

                    if (_signingTime.HasValue)
                        _eSignAttributes.OptionalSignAttributes.Add(new SigningTimeAttr(_signingTime));
                }

                // Each call adds another signer to the same _bs. The handler below swallows
                // failures, because only the captured bytes are needed.
                _bs.addSigner(ESignatureType.TYPE_BES, _signerCert, _mobileSigner, _eSignAttributes?.OptionalSignAttributes, _params);
            }
            catch (Exception ex)
            {
                //Burda sadece fingerprint i hesaplamaya calistigmiz icin sign hatalari bekleniyor.
            }

            //MobileSigner sign metodu ile fingerprint elde ediyoruz...
            return calculatorBase.fingerPrintValue;

        }

        /// <summary>
        /// Throws ArgumentNullException from the Content constructor when no bytes were captured.
        /// </summary>
        public string GetFingerPrintHexString()
        {
            var content = new Content(GetFingerPrint());
            // Hashes the captured bytes with SHA-256 and renders the 32-byte result as 64
            // hexadecimal characters.
            return new System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary(content.GetDigest(DigestAlgorithms.SHA256)).ToString();

        }


    }
}
