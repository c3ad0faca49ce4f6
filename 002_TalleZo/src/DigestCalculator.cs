/*
 * Provides two BaseSigner implementations that take the place of a real private-key signer.
 * DigestCalculator keeps the bytes passed to its sign method and returns no signature. Its static
 * helpers add a BES signer to a BaseSignedData with it, to capture those bytes for a given content
 * and certificate. ClientSignAppend answers every sign call with a signature value supplied at
 * construction.
 */
using System;
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace TalleZo
{
    public class DigestCalculator : BaseSigner
    {
        public string getSignatureAlgorithmStr()
        {
            // Enum ToString gives the member name, so this reports "RSA-with-SHA256".
            return "RSA-with-" + DigestAlgorithms.SHA256.ToString();
        }

        public byte[] sign(byte[] aData)
        {
            // Stores the input unchanged and returns null as the signature value. Digest stays
            // null if sign is never called.
            this.Digest = aData;
            return null;
        }

        /************************************************************************
         * Regular baseSigner methods
         ***********************************************************************/

        public IAlgorithmParameterSpec getAlgorithmParameterSpec()
        {
            return null;
        }

        /// <summary>
        /// Calculated Digest
        /// </summary>
        public byte[] Digest
        {
            get;
            private set;
        }

        public static byte[] GetDigestForCAdES(Content content, Certificate certificate, ESignParams eSignParams, DateTime? signingTime)
        {
            var _bs = new BaseSignedData();
            // Content is added from its signable object, so a ContentFileDigest built from a
            // precomputed digest also works here.
            _bs.addContent(content.SignableContent, false);

            var listAttr = new List<IAttribute>();
            if (signingTime != null)
                listAttr.Add(new SigningTimeAttr(signingTime));

            var digestCalculator = new DigestCalculator();
            var _eSignAttributes = new ESignAttributes();

            _bs.addSigner(ESigner.GetESignatureTypeObject(ESignatureTypes.TYPE_BES), certificate.SignatureCertificate, digestCalculator, listAttr, eSignParams.Params);
            _bs.getContent();

            // Holds whatever bytes were passed to sign during addSigner or getContent, or null if
            // sign was not reached.
            return digestCalculator.Digest;
        }

        public static byte[] GetDigestForCAdESParallel(Content content, Certificate certificate, ESignParams eSignParams, DateTime? signingTime)
        {
            // Builds the signed data from the content's raw bytes, so the content must be able to
            // expose them. A ContentFileDigest throws NotImplementedException at this call.
            var _bs = new BaseSignedData(content.SignableContent.getContentData());

            var listAttr = new List<IAttribute>();
            if (signingTime != null)
                listAttr.Add(new SigningTimeAttr(signingTime));

            var digestCalculator = new DigestCalculator();
            var _eSignAttributes = new ESignAttributes();

            _bs.addSigner(ESigner.GetESignatureTypeObject(ESignatureTypes.TYPE_BES), certificate.SignatureCertificate, digestCalculator, listAttr, eSignParams.Params);
            _bs.getContent();

            return digestCalculator.Digest;
        }
    }

    public class ClientSignAppend : BaseSigner
    {
        private byte[] clientSignedData;

        public ClientSignAppend(byte[] clientSignedData)
        {
            this.clientSignedData = clientSignedData;
        }
        public IAlgorithmParameterSpec getAlgorithmParameterSpec()
        {
            return null;
        }

        public string getSignatureAlgorithmStr()
        {
            return "RSA-with-" + DigestAlgorithms.SHA256.ToString();
        }

        /************************************************************************
         * Regular baseSigner methods
         ***********************************************************************/

        public byte[] sign(byte[] aData)
        {
            // Returns the bytes given at construction whatever data is passed in. The signature
            // value therefore comes from the caller, not from aData.
            return clientSignedData;
        }
    }
}
