/*
 * Produces a BES CMS signature over a byte array through a mobile signature service, reached by
 * phone number and operator. The content goes into a BaseSignedData, and a MobileSigner built on
 * MobileSignerConnector supplies the signature value. The encoded result then has the original
 * content attached again through SignedContent. The service client is closed in every case, and
 * any failure is rethrown.
 */
using System;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.infra.mobile;
using TalleZo.Requirements;

namespace TalleZo
{
    public class MobileSign
    {
        public byte[] Sign(byte[] contentData, String phoneNumber, GsmOperator gsmOperator, String textToShow)
        {
            MobileSignerConnector connector = null;
            Byte[] imzaliVeri = null;

            ECertificate imzalanacakSertifika = null;

            try
            {
                RequiremenetsHandler.SetRequirements();

                ESignParams signingParameters = new ESignParams(new SignerPolicy());

                var baseSignedData = new BaseSignedData();
                baseSignedData.addContent(new SignableByteArray(contentData));

                // The cast is by numeric value, so GsmOperator's member order has to match
                // Operator's.
                PhoneNumberAndOperator _puser = new PhoneNumberAndOperator(phoneNumber, (Operator)gsmOperator);
                connector = new MobileSignerConnector(_puser);
                try
                {
                    connector.setCertificateInitials(_puser);
                }
                catch (Exception ex)
                {
                    // A service error whose message contains UNKNOWN_CLIENT becomes a message
                    // saying the phone number is invalid or not a mobile signature subscriber.
                    // Other errors pass through.
                    if (ex.Message.IndexOf("UNKNOWN_CLIENT") >= 0) throw new Exception("Telefon numarası geçersiz veya mobil imza abonesi değil.");
                    else throw ex;
                }

                //imzalamaya hazirla
                MobileSigner signer = new MobileSigner(connector, _puser, imzalanacakSertifika,
                                                        textToShow,
                                                        SignatureAlg.RSA_SHA256.getName()
                                                        , null
                                                        );
                //imzalamaya konu nesneye imzalayani ve imzalayicinin sertifikasini bildir
                baseSignedData.addSigner(ESignatureType.TYPE_BES, imzalanacakSertifika, signer, null, signingParameters.Params);

                // Encoding happens after the signer is added. A null result skips the attach step,
                // and the method then returns null.
                imzaliVeri = baseSignedData.getEncoded();

                if (imzaliVeri != null)
                {
                    Content signedContent = Content.ContentFromByteArray(imzaliVeri);
                    Content unsignedContent = Content.ContentFromByteArray(contentData);

                    // Rebuilds the output from the encoded signature and the original bytes, so
                    // the returned data holds the content as well.
                    imzaliVeri = SignedContent.AttachExternalContent(signedContent, unsignedContent);
                }


            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                connector?.Client?.Close();
            }

            return imzaliVeri;

        }

        public enum GsmOperator { TURKCELL, AVEA, VODAFONE };

    }
}
