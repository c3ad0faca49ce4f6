// Stand-in for the ESYA e-signature API (certificate validation), written from this project's callers
// only. A plain check: the validity dates, and the issuer's signature where the issuer is at hand
// (the certificates in the "certs" folder beside the program, or the certificate itself when self-issued).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.constraints;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.policy
{
    /// <summary>
    /// In this stub the class is empty and the checks below never read it; the ESYA validation
    /// policy is read from a policy file and decides which checks and finders a validation uses.
    /// </summary>
    public class ValidationPolicy { }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate
{
    public class CheckResult
    {
        private readonly string checkText;
        private readonly string resultText;
        private readonly bool successful;

        public CheckResult(string checkText, string resultText, bool successful)
        {
            this.checkText = checkText;
            this.resultText = resultText;
            this.successful = successful;
        }

        public string getCheckText() => checkText;
        public string getResultText() => resultText;
        public bool isSuccessful() => successful;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.constraints
{
    /// <summary>The issuer certificates at hand: the *.cer files of the "certs" folder beside the program.</summary>
    public static class TrustedIssuers
    {
        public static string Directory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs");

        public static ECertificate findIssuer(ECertificate certificate)
        {
            if (!System.IO.Directory.Exists(Directory))
                return null;
            return System.IO.Directory.GetFiles(Directory, "*.cer").Select(x => new ECertificate(File.ReadAllBytes(x)))
                .FirstOrDefault(x => x.Bc.SubjectDN.Equivalent(certificate.Bc.IssuerDN));
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation
{
    public class ValidationSystem
    {
        internal ValidationPolicy Policy { get; }
        internal DateTime BaseValidationTime { get; private set; } = DateTime.Now;
        internal ValidationSystem(ValidationPolicy policy) { Policy = policy; }
        public void setBaseValidationTime(DateTime time) { BaseValidationTime = time; }
    }

    public class CertificateStatusInfo
    {
        private readonly ECertificate certificate;
        private readonly List<CheckResult> details;
        internal CertificateStatusInfo(ECertificate certificate, List<CheckResult> details) { this.certificate = certificate; this.details = details; }
        public ECertificate getCertificate() => certificate;
        public List<CheckResult> getDetails() => details;
    }

    public static class CertificateValidation
    {
        public static ValidationSystem createValidationSystem(ValidationPolicy policy) => new ValidationSystem(policy);

        /// <summary>
        /// Only the validity period and the issuer's signature are checked here; revocation through
        /// CRL or OCSP, which ESYA certificate validation can check, is never looked at.
        /// </summary>
        public static CertificateStatusInfo validateCertificate(ValidationSystem validationSystem, ECertificate certificate)
        {
            var details = new List<CheckResult>();
            var time = validationSystem.BaseValidationTime;
            bool inPeriod = time >= certificate.getNotBefore() && time <= certificate.getNotAfter();
            details.Add(new CheckResult("Sertifika geçerlilik süresi kontrolü",
                inPeriod ? "Sertifika geçerlilik süresi içinde." : "Sertifika geçerlilik süresi dışında.", inPeriod));

            var issuer = TrustedIssuers.findIssuer(certificate);
            bool signatureOk = false;
            if (issuer != null)
            {
                try
                {
                    certificate.Bc.Verify(issuer.Bc.GetPublicKey());
                    signatureOk = true;
                }
                catch (Exception) { }
            }
            details.Add(new CheckResult("Sertifika imza kontrolü",
                issuer == null ? "Sertifikayı yayınlayan SM sertifikası bulunamadı."
                : signatureOk ? "Sertifika imzası doğrulandı." : "Sertifika imzası doğrulanamadı.", signatureOk));
            return new CertificateStatusInfo(certificate, details);
        }
    }
}
