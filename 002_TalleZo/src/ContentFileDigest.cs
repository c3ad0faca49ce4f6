/*
 * Lets signing code work from a digest computed elsewhere instead of the full content. It wraps
 * the digest bytes in a signable object whose message digest is those same bytes.
 */
using System;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using System.IO;

namespace TalleZo
{
    public class ContentFileDigest : Content
    {
        public ContentFileDigest(byte[] digestBytes)
        {
            try
            {
                var sign = new SignableDigestFromByteArray(digestBytes);
                this.SignableContent = sign;
            }
            catch (Exception ex)
            {
                // Failures are rethrown with the original exception's text appended to the
                // message.
                throw new Exception("Dosya yolu digest alınırken bir hata oluştu. -- " + ex);
            }
        }

        internal class SignableDigestFromByteArray : ISignable
        {
            internal byte[] DigestBytes { get; set; }

            internal SignableDigestFromByteArray(byte[] digestBytes)
            {
                // The caller's array is stored as is, so later changes to that array change the
                // digest.
                this.DigestBytes = digestBytes;
            }

            /// <summary>
            /// The true flag makes direct calls a compile error, but calls through ISignable still
            /// compile and throw at run time.
            /// </summary>
            [Obsolete("Yalnızca özet bilgisi var, content'e erişemezsin", true)]
            public byte[] getContentData()
            {
                throw new NotImplementedException("Sadece ilgili dosyanın digest bilgisi bulunmakta content'e erişemezsiniz.");
            }

            [Obsolete("Yalnızca özet bilgisi var, content'e erişemezsin", true)]
            public Stream getAsInputStream()
            {
                throw new NotImplementedException("Sadece dosyanın digest bilgisi bulunmakta, dosya stream ine erişemezsiniz.");
            }

            public byte[] getMessageDigest(DigestAlg aDigestAlg)
            {
                // Returns the stored bytes whatever algorithm is requested. The digest given must
                // therefore already match the algorithm the signature will use.
                return this.DigestBytes;
            }
        }
    }
}
