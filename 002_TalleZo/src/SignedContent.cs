using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;

namespace TalleZo
{
    /// <summary>
    /// İmzalı (CMS) içerik.
    /// </summary>
    public class SignedContent
    {
        private readonly byte[] signedData;

        public SignedContent(byte[] signedData)
        {
            this.signedData = signedData;
        }

        /// <summary>
        /// İmzalı verinin içindeki içerik; ayrık imzada null.
        /// </summary>
        public byte[] GetContent()
        {
            return new BaseSignedData(signedData).getContent();
        }

        /// <summary>
        /// Ayrık imzaya imzalanan içeriği ekler.
        /// </summary>
        public static byte[] AttachExternalContent(Content signedContent, Content externalContent)
        {
            var signed = new BaseSignedData(signedContent.GetData());
            signed.addContent(externalContent.SignableContent, true);
            return signed.getEncoded();
        }
    }
}
