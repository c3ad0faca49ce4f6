/*
 * Lets iTextSharp PDF signing get timestamps through the e-signature library's TSClient. It uses
 * the settings passed to the constructor or, when none are given, those from AppSettings.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using iTextSharp.text.pdf.security;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;

namespace TalleZo
{
    public class IzTsClient : TSClient, ITSAClient
    {

        private TSSettings _config;

        public IzTsClient(TSSettings config = null)
        {
            if (config == null)
            {
                config = AppSettings.TimeStamp.GetTSSettings();
            }
            _config = config;
        }

        IDigest ITSAClient.GetMessageDigest()
        {
            // Only the name SHA-512 selects SHA-512. SHA-256, any other name or a missing
            // algorithm all give SHA-256.
            switch (_config.getDigestAlg()?.getName().ToUpper())
            {
                case "SHA-256":
                    return new Sha256Digest();
                case "SHA-512":
                    return new Sha512Digest();
                default:
                    return new Sha256Digest();
            }
        }

        byte[] ITSAClient.GetTimeStampToken(byte[] imprint)
        {
            // The settings are applied again before each request, and the returned token is the
            // encoded ContentInfo of the response.
            setDefaultSettings(_config);
            return timestamp(imprint).getContentInfo().getEncoded();
        }

        /// <summary>
        /// A fixed 4096 bytes is reported as the space to reserve for the token.
        /// </summary>
        int ITSAClient.GetTokenSizeEstimate() => 4096;

    }
}
