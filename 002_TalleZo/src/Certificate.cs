/*
 * Wraps a parsed X.509 certificate and exposes its subject, issuer, validity and key details as
 * plain properties. Each property reads the wrapped object on every access. A Certificate can be
 * built from base64 text or raw bytes, or internally together with a token slot number.
 * ValidateCertificate builds a validation system from a signer policy, checks the certificate at
 * the current time and returns the outcome wrapped in a CertificateValidationResult.
 */
using System;
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace TalleZo
{
    public class Certificate : ICertificate
    {
        private ECertificate _eCertificate;
        /// <summary>
        /// Nullable so callers can tell the two origins apart. The internal constructor always sets
        /// it, to 0 when no slot is given, while the public constructors leave it null.
        /// </summary>
        private long? _slotId;


        internal Certificate(ECertificate cert, long slotId = 0)
        {
            this._eCertificate = cert;
            this._slotId = slotId;
        }

        public Certificate(string base64Certificate)
        {
            this._eCertificate = new ECertificate(base64Certificate);
        }

        public Certificate(byte[] certificate)
        {
            this._eCertificate = new ECertificate(certificate);
        }

        public long? SlotId
        {
            get
            {
                return this._slotId;
            }
        }

        public ECertificate SignatureCertificate
        {
            get
            {
                return this._eCertificate;
            }
        }

        public string IssuerName
        {
            get
            {
                // Common name of the issuer; OwnerName reads the same attribute from the subject.
                return this._eCertificate.getIssuer().getCommonNameAttribute();
            }
        }

        public string Email
        {
            get
            {
                return this._eCertificate.getEmail();
            }
        }

        public string CertificateSerialNumber
        {
            get
            {
                return this._eCertificate.getSerialNumber().ToString();
            }

        }

        public string OwnerName
        {
            get
            {
                return this._eCertificate.getSubject().getCommonNameAttribute();
            }
        }

        /// <summary>
        /// Sertifika'nın sahibinin kimlik numarasını verir
        /// </summary>
        public string Serial
        {
            get
            {
                return this._eCertificate.getSubject().getSerialNumberAttribute();
            }
        }

        public DateTime ValidAfter
        {
            get
            {
                // A missing start date becomes DateTime.MinValue, which never fails the
                // lower-bound check in IsExpired.
                return this._eCertificate.getNotBefore().GetValueOrDefault();
            }
        }

        public DateTime ValidBefore
        {
            get
            {
                // A missing end date becomes DateTime.MinValue, which makes IsExpired report true.
                return this._eCertificate.getNotAfter().GetValueOrDefault();
            }
        }

        public string Country
        {
            get
            {
                return this._eCertificate.getSubject().getCountryNameAttribute();
            }
        }

        public string OrganizationName
        {
            get
            {
                // Taken from the issuer, not the subject, unlike Country and OwnerName.
                return this._eCertificate.getIssuer().getOrganizationNameAttribute();
            }
        }

        /// <summary>
        /// Sertifika'nın süresinin dolup dolmadığını kontrol eder.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                DateTime nowTime = DateTime.Now;

                // True whenever the local current time lies outside the inclusive range from
                // ValidAfter to ValidBefore. A certificate that is not yet valid therefore also
                // counts as expired.
                return (nowTime >= this.ValidAfter && nowTime <= this.ValidBefore) ? false : true;
            }
        }

        /// <summary>
        /// Sertifika'nın kendi kendini onaylayıp onaylamadığını belirtir.
        /// </summary>
        public bool IsSelfIssued
        {
            get
            {
                return this._eCertificate.isSelfIssued();
            }
        }

        /// <summary>
        /// Sertifika'nın Zaman damgası sertifikası olup olmadığını kontrol eder.
        /// </summary>
        public bool IsTimeStampingCertificate
        {
            get
            {
                return this._eCertificate.isTimeStampingCertificate();
            }
        }

        /// <summary>
        /// Sertifika'nın mali mühür sertifikası olup olmadığını kontrol eder.
        /// </summary>
        public bool IsMaliMuhurCertificate
        {
            get
            {
                return this._eCertificate.isMaliMuhurCertificate();
            }
        }

        /// <summary>
        /// Sertifika Anahtar Şifreleme Algoritmasının tipini döndürür örn. RSA, DSA
        /// </summary>
        public string KeyType
        {
            get
            {
                try
                {
                    // Maps the public key algorithm identifier to a signature algorithm and
                    // returns the name of its asymmetric part, such as RSA. Any failure in this
                    // lookup yields an empty string instead of an exception.
                    SignatureAlg sigAlgType = SignatureAlg.fromAlgorithmIdentifier(this._eCertificate.getPublicKeyAlgorithm());
                    return sigAlgType.getmObj1().getAsymmetricAlg().getName();
                }
                catch
                {
                    return "";
                }
            }
        }

        public ICertificateValidationResult ValidateCertificate(SignerPolicy policy = null)
        {
            try
            {
                // A null policy falls back to a freshly constructed SignerPolicy.
                ValidationSystem validationSystem = CertificateValidation.createValidationSystem((policy != null ? policy : new SignerPolicy()).Policy);
                // Fixes the moment the checks are judged against to the time of the call.
                validationSystem.setBaseValidationTime(DateTime.Now);

                var validationStatusInfo = CertificateValidation.validateCertificate(validationSystem, this.SignatureCertificate);
                return new CertificateValidationResult(validationStatusInfo);
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as a plain Exception whose message ends with the
                // original exception's full text, including its stack trace.
                throw new Exception("sertifika doğrulama sırasında hata meydana geldi" + ex);
            }
        }
    }
}
