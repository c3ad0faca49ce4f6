/*
 * Presents the outcome of a certificate validation as an overall success flag and a list of
 * per-check details. Both are computed from the stored status info each time they are read.
 */
using System.Collections.Generic;
using System.Linq;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate;

namespace TalleZo
{
    public class CertificateValidationResult : ICertificateValidationResult
    {
        CertificateStatusInfo _certificateStatusInfo;

        /// <summary>
        /// Internal assesor for certificate status info
        /// </summary>
        internal CertificateStatusInfo CertificateStatusInfo
        {
            get
            {
                return this._certificateStatusInfo;
            }
        }

        internal CertificateValidationResult(CertificateStatusInfo certificateStatusInfo)
        {
            _certificateStatusInfo = certificateStatusInfo;
        }

        /// <summary>
        /// Dto süre doğrulama sonucunu belirtir
        /// </summary>
        public bool? IsValidationSuccess
        {
            get
            {
                // All returns true for an empty sequence, so a result with no check details counts
                // as successful. The value is never null despite the nullable type.
                return this.CertificateStatusInfo.getDetails().All(x => x.isSuccessful());
            }
        }

        /// <summary>
        /// Dto süre doğrulama işleminde gerçekleştirdiği çağrıların detayları listesini verir
        /// </summary>
        public IEnumerable<CertificateValidationDetail> ValidationDetails
        {
            get
            {
                // Evaluated lazily: each enumeration reads the details again and builds new detail
                // objects.
                return this.CertificateStatusInfo.getDetails().Select(x => new CertificateValidationDetail(x));
            }
        }

        public class CertificateValidationDetail
        {
            /// <summary>
            /// Leaves Success false and both texts null.
            /// </summary>
            internal CertificateValidationDetail()
            {
            }

            /// <summary>
            /// Copies the check text, result text and success flag once, so later reads of this
            /// object do not touch the underlying check.
            /// </summary>
            internal CertificateValidationDetail(CheckResult checkResult)
            {
                this.CheckText = checkResult.getCheckText();
                this.Result = checkResult.getResultText();
                this.Success = checkResult.isSuccessful();
            }

            public bool Success
            {
                get;
                internal set;
            }

            public string Result
            {
                get;
                internal set;
            }

            public string CheckText
            {
                get;
                internal set;
            }
        }
    }
}
