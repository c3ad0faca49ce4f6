/*
 * Presents one signature's validation outcome from the signature library. It combines the
 * verification result (checks, messages, status) with details read from the signature itself
 * (time, algorithm, timestamps, counter signatures). Message, Result and Certificate are computed
 * once from the result and can also be overridden through their setters. Properties that read the
 * signature return null when there is none, as with the parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.asn.x509;

namespace TalleZo
{
    public class SignatureValidationInfo
    {
        private Signature signature;
        private SignatureValidationResult signatureValidationResult;
        /// <summary>
        /// Cache for Result; null until the first read or an explicit set.
        /// </summary>
        private ValidationResultType? validationResultType;
        /// <summary>
        /// Cache for Message, likewise filled lazily or by the setter.
        /// </summary>
        private string message;
        private Certificate certificate;

        public SignatureValidationInfo()
        {

        }


        public SignatureValidationInfo(SignatureValidationResult signatureValidationResult, Signature signature)
        {
            this.signatureValidationResult = signatureValidationResult;
            this.signature = signature;
        }

        /// <summary>
        /// Geçerlilik doğrulaması yapılan imza nesnesinin sertifika bilgilerini içerir.
        /// </summary>
        public Certificate Certificate
        {
            get
            {
                // Needs signatureValidationResult unless a certificate was set first. The wrapper
                // is then kept for later reads.
                if (certificate == null)
                {
                    certificate = new Certificate(signatureValidationResult.getCertificateStatusInfo().getCertificate(), 0);
                }
                return certificate;
            }

            internal set
            {
                certificate = value;
            }
        }

        /// <summary>
        /// İmza içerisindeki zaman damgalarını döndürür.
        /// </summary>
        public virtual IEnumerable<TimeStampInfo> TimeStamps
        {
            get
            {
                // Each enumeration wraps the library's timestamp infos afresh.
                return signature?.getAllTimestampInfos().Select(x => new TimeStampInfo(x));
            }
        }

        public DateTime? SigningTime
        {
            get
            {
                return signature?.getSigningTime();
            }
        }

        public string SignatureAlgorithm
        {
            get
            {
                return signature?.getSignatureAlg().getName();
            }
        }

        public SignatureTypes? SignatureType
        {
            get
            {
                // The null-conditional check covers both a missing signature and a missing type.
                if (signature?.getSignatureType() == null)
                    return null;

                // Converted by numeric value, so SignatureTypes must use the library's numbering.
                return (SignatureTypes)Convert.ToInt32(signature.getSignatureType());
            }
        }

        public string Name
        {
            get
            {
                return signatureValidationResult?.getCheckMessage();
            }
        }

        public string Message
        {
            get
            {
                if (message == null)
                {
                    // A null result object leaves message null, so the next read tries again.
                    message = signatureValidationResult?.getCheckResult();
                }
                return message;
            }
            set
            {
                message = value;
            }
        }

        public IEnumerable<ValidationResultDetail> Details
        {
            get
            {
                return signatureValidationResult?.getDetails()?.Select(x => new ValidationResultDetail(x));
            }
        }

        public IEnumerable<SignatureValidationInfo> CounterSignatureValidationResults
        {
            get
            {
                // verify() runs on each counter signature every time the sequence is enumerated.
                // Each result is wrapped in the same type, so nested counter signatures are
                // reached the same way.
                return signature?.getCounterSignatures()?.Select(x => new SignatureValidationInfo(x.verify(), x));
            }
        }

        public ValidationResultType Result
        {
            get
            {
                // Without a set value this needs signatureValidationResult. The cast is numeric,
                // so the enum below must keep the library's order of values.
                if (validationResultType == null)
                    validationResultType = (ValidationResultType)signatureValidationResult.getResultType();

                return validationResultType.Value;
            }

            set
            {
                validationResultType = value;
            }
        }

        public class ValidationResultDetail
        {
            /// <summary>
            /// Library detail object; each property reads it on every access.
            /// </summary>
            private tr.gov.tubitak.uekae.esya.api.signature.ValidationResultDetail detail;

            internal ValidationResultDetail(tr.gov.tubitak.uekae.esya.api.signature.ValidationResultDetail detail)
            {
                this.detail = detail;
            }

            public string Name
            {
                get { return detail.getCheckMessage(); }
            }

            public string Message
            {
                get { return detail.getCheckResult(); }
            }

            public ValidationResultType Result
            {
                get { return (ValidationResultType)detail.getResultType(); }
            }
        }

        /// <summary>
        /// Numbered 0 to 2 so the numeric casts in Result and in ValidationResultDetail map onto
        /// the library's result values.
        /// </summary>
        public enum ValidationResultType
        {
            Valid = 0,
            Invalid = 1,
            Incomplete = 2
        }
   }
}
