/*
 * Wraps a timestamp from a validated signature, and builds its certificate information from the
 * timestamp certificate and time when constructed.
 */
using tr.gov.tubitak.uekae.esya.api.signature.attribute;
using tr.gov.tubitak.uekae.esya.api.asn.x509;

namespace TalleZo
{
    public class TimeStampInfo
    {
        private TimestampInfo timestamp;
        private Certificate certificate;

        internal TimeStampInfo(TimestampInfo timestamp)
        {
            this.timestamp = timestamp;
            // Built once here; later reads return this same object unless it is reassigned
            // internally.
            Certificate = new Certificate(timestamp.getTimestampCertificate(), timestamp.getTimestampTime());
        }

        public Certificate Certificate { get; internal set; }

        /// <summary>
        /// İmza üzerindeki şifrelemede kullanılan algoritma ismi.
        /// </summary>
        public string SignatureAlgorithm
        {
            get
            {
                // Taken from getDigestAlg, so the name is the timestamp's digest algorithm.
                return timestamp?.getDigestAlg().getName();
            }
        }
    }
}
