/*
 * Wraps an already computed PDF digest as a Signable, so that ESignValidator checks a detached
 * signature against it instead of hashing content itself.
 */
using System;
using System.IO;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace TalleZo.Validators
{
    public class PdfValidationDigestContent : Signable
    {
        private byte[] _digestBytes;
        private Stream contentStream;
        public PdfValidationDigestContent(byte[] digestBytes)
        {
            // A null array and an empty array both throw ArgumentNullException.
            if (digestBytes == null || digestBytes != null && digestBytes.Length < 1)
            {
                throw new ArgumentNullException(nameof(digestBytes));
            }
            _digestBytes = digestBytes;
        }

        public Stream getContent()
        {
            if (contentStream == null)
            {
                // The stream is created on first request and the same instance is returned
                // afterwards.
                contentStream = new MemoryStream(_digestBytes);
            }
            return contentStream;
        }

        public byte[] getDigest(DigestAlg aDigestAlg)
        {
            // The requested algorithm is ignored, so the stored digest must already use the
            // signature's algorithm.
            return _digestBytes;
        }

        public string getURI()
        {
            return string.Empty;
        }

        public string getResourceName()
        {
            return string.Empty;
        }

        public String getMimeType()
        {
            return string.Empty;
        }

        public void closeContentStream()
        {
            contentStream?.Close();
        }
    }
}
