/*
 * Presents a signer from the signature library as read-only properties: signing time, signer
 * certificate, counter signers, signature type and profile flags. Certificate wraps the library
 * certificate, and EName wraps its distinguished names. Some derived objects are cached on first
 * use, so repeated reads return the same instance. Counter signers are wrapped into new Signatory
 * objects on demand, forming a tree a caller can walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.signature;

namespace TalleZo
{
    public class Signatory
    {
        /// <summary>
        /// Library signer behind every property, set by the internal constructor.
        /// </summary>
        private Signer signer;
        /// <summary>
        /// Filled on the first read of SignerCertificate.
        /// </summary>
        private Certificate cert;
        private IEnumerable<Signatory> counterSigners;


        internal Signatory(Signer signer)
        {
            this.signer = signer;
        }

        /// <summary>
        /// İmzalanma zamanını güvenilir olmayan zaman bilgisi ile döndürür. Güvenilir zaman bilgisi alternatif olarak (zaman damgasından) yöntemiyle alınmalıdır.
        /// </summary>
        public DateTime? Time
        {
            get
            {
                try
                {
                    // Any exception from getTime, not just a missing time, yields null.
                    return signer.getTime();
                }
                catch
                {
                    return null;
                }
            }
        }

        public Certificate SignerCertificate
        {
            get
            {
                // Built once and reused on later reads.
                if (cert == null)
                {
                    cert = new Certificate(signer.getSignerCertificate());
                }
                return cert;
            }
        }

        public IEnumerable<Signatory> CounterSigners
        {
            get
            {
                if (counterSigners == null)
                {
                    // A null list from the library gives null rather than an empty sequence.
                    var tt = signer.getCounterSigners();
                    if (tt == null)
                        return null;

                    // The sequence is deferred and not stored, so each read and each enumeration
                    // creates new Signatory wrappers.
                    return tt.Select(x => new Signatory(x));
                }
                return counterSigners;
            }
        }

        public ESignatureTypes SignatureType
        {
            get
            {
                // Maps by name: the library type's name() must equal an ESignatureTypes member
                // name, or Enum.Parse throws ArgumentException.
                return (ESignatureTypes)Enum.Parse(typeof(ESignatureTypes), (signer.getType().name()));
            }
        }

        public bool IsCounterSignature
        {
            get
            {
                return signer.isCounterSignature();
            }
        }

        public bool IsTurkishProfile
        {
            get { return signer.isTurkishProfile(); }
        }

        public class Certificate
        {
            /// <summary>
            /// Wrapped certificate. The internal constructor rejects null, so it is set whenever
            /// that constructor is used.
            /// </summary>
            protected ECertificate cert;

            /// <summary>
            /// Subject, issuer and CRL issuer names are filled on first access and then reused.
            /// </summary>
            protected EName subject;
            protected EName issuer;
            protected EName crlIssuer;

            /// <summary>
            /// Private, so outside code can't create a certificate wrapper without a certificate.
            /// </summary>
            private Certificate()
            {

            }

            internal Certificate(ECertificate cert)
            {
                if (cert == null)
                    throw new ArgumentNullException("cert");

                this.cert = cert;
            }

            /// <summary>
            /// X509Certificate2 formatına içerdiği sertifikayı dönüştür.
            /// </summary>
            /// <returns></returns>
            public System.Security.Cryptography.X509Certificates.X509Certificate2 AsX509Certificate2()
            {
                return cert.asX509Certificate2();
            }

            public EName CRLUssuer
            {
                get
                {
                    if (crlIssuer == null)
                    {
                        // Built from cert.getCRLIssuer() once, then cached.
                        crlIssuer = new EName(cert.getCRLIssuer());
                    }
                    return crlIssuer;
                }
            }

            public EName Issuer
            {
                get
                {
                    if (issuer == null)
                    {
                        issuer = new EName(cert.getIssuer());
                    }
                    return issuer;
                }
            }

            public IEnumerable<string> OCSPAddresses
            {
                // Returned as the library gives it, without caching.
                get { return cert.getOCSPAdresses(); }
            }

            public bool IsTimeStampingCertificate
            {
                get { return cert.isTimeStampingCertificate(); }
            }

            public bool IsSelfIssued
            {
                get { return cert.isSelfIssued(); }
            }

            public bool IsQualifiedCertificate
            {
                get { return cert.isQualifiedCertificate(); }
            }

            public bool IsMaliMuhurCertificate
            {
                get { return cert.isMaliMuhurCertificate(); }
            }

            public bool IsOCSPSigningCertificate
            {
                get { return cert.isOCSPSigningCertificate(); }
            }

            public EName Subject
            {
                get
                {
                    if (subject == null)
                    {
                        subject = new EName(cert.getSubject());
                    }
                    return subject;
                }
            }

            public byte[] GetBytes()
            {
                return cert.getBytes();
            }

            public byte[] GetSignatureValue()
            {
                return cert.getSignatureValue();
            }

            /// <summary>
            /// Both dates are read from the certificate on each access.
            /// </summary>
            public DateTime? NotAfter { get { return cert.getNotAfter(); } }
            public DateTime? NotBefore { get { return cert.getNotBefore(); } }

            /// <summary>
            /// Same check as IsMaliMuhurCertificate, under a second name.
            /// </summary>
            public bool IsFinancalSeal { get { return cert.isMaliMuhurCertificate(); } }

            public string Email
            {
                get { return cert.getEmail(); }
            }

            /// <summary>
            /// Serial number in hexadecimal form, as produced by the library.
            /// </summary>
            public string CertificateSerialNumber { get { return cert.getSerialNumberHex(); } }

        }

        /// <summary>
        /// Wraps a library distinguished name. Each property reads one attribute from it on every
        /// access, with no caching.
        /// </summary>
        public class EName
        {
            private tr.gov.tubitak.uekae.esya.api.asn.x509.EName name;

            /// <summary>
            /// Private, so outside code must go through the internal constructor.
            /// </summary>
            private EName()
            {
            }

            internal EName(tr.gov.tubitak.uekae.esya.api.asn.x509.EName name)
            {
                this.name = name;
            }

            public string Title
            {
                get { return name.getTitleAttribute(); }
            }

            public string Surname
            {
                get { return name.getSurnameAttribute(); }
            }

            public string SerialNumber
            {
                get { return name.getSerialNumberAttribute(); }
            }

            public string StateOrProvinceName
            {
                get { return name.getStateOrProvinceNameAttribute(); }
            }

            public string OrganizationalName
            {
                get { return name.getOrganizationNameAttribute(); }
            }

            public string OrganizationalUnitName
            {
                get { return name.getOrganizationalUnitNameAttribute(); }
            }

            public string Name
            {
                get { return name.getNameAttribute(); }
            }

            public string LocalityName
            {
                get { return name.getLocalityNameAttribute(); }
            }

            public string Email
            {
                get { return name.getEmailAttribute(); }
            }

            public string GivenName
            {
                get { return name.getGivenNameAttribute(); }
            }

            public string DomainComponent
            {
                get { return name.getDomainComponentAttribute(); }
            }

            public string CountryName
            {
                get { return name.getCountryNameAttribute(); }
            }

            public string CommonName
            {
                get { return name.getCommonNameAttribute(); }
            }

        }
    }
}
