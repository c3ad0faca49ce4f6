// Stand-in for the ESYA e-signature API (X.509 certificates and names), written from this project's
// callers only. Parsing is handed to BouncyCastle.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace tr.gov.tubitak.uekae.esya.api.asn.x509
{
    public class ECertificate
    {
        private readonly X509Certificate cert;

        public ECertificate(byte[] der)
        {
            if (der == null)
                throw new ArgumentNullException(nameof(der));
            cert = new X509CertificateParser().ReadCertificate(der)
                ?? throw new ArgumentException("Geçerli bir sertifika değil.");
        }

        public ECertificate(string base64) : this(Convert.FromBase64String(base64)) { }

        internal ECertificate(X509Certificate cert) { this.cert = cert; }

        internal X509Certificate Bc => cert;

        public EName getIssuer() => new EName(cert.IssuerDN);
        public EName getSubject() => new EName(cert.SubjectDN);
        public Org.BouncyCastle.Math.BigInteger getSerialNumber() => cert.SerialNumber;
        public string getSerialNumberHex() => cert.SerialNumber.ToString(16);
        public DateTime? getNotBefore() => cert.NotBefore.ToLocalTime();
        public DateTime? getNotAfter() => cert.NotAfter.ToLocalTime();
        public byte[] getBytes() => cert.GetEncoded();
        public byte[] getSignatureValue() => cert.GetSignature();

        public string getEmail()
        {
            var email = getSubject().getEmailAttribute();
            if (email != null)
                return email;
            var names = cert.GetSubjectAlternativeNames();
            return names?.Where(x => Convert.ToInt32(x[0]) == GeneralName.Rfc822Name).Select(x => x[1]?.ToString()).FirstOrDefault();
        }

        public bool isSelfIssued() => cert.IssuerDN.Equivalent(cert.SubjectDN);

        public bool isTimeStampingCertificate() => hasExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping);

        public bool isOCSPSigningCertificate() => hasExtendedKeyUsage(KeyPurposeID.id_kp_OCSPSigning);

        /// <summary>Qualified certificates carry the ETSI QcCompliance statement.</summary>
        public bool isQualifiedCertificate() => qcStatementIds().Contains("0.4.0.1862.1.1");

        /// <summary>Financial seal (mali mühür) certificates are issued to a legal person; they carry no personal serial number but an organisation.</summary>
        public bool isMaliMuhurCertificate() => getSubject().getSerialNumberAttribute() == null && getSubject().getOrganizationNameAttribute() != null && !isTimeStampingCertificate() && !isCACertificate();

        public esya.asn.x509.AlgorithmIdentifier getPublicKeyAlgorithm() => new esya.asn.x509.AlgorithmIdentifier(cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm);

        public EName getCRLIssuer()
        {
            var points = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(cert.GetExtensionValue(X509Extensions.CrlDistributionPoints)));
            var issuer = points?.GetDistributionPoints().SelectMany(x => x.CrlIssuer?.GetNames() ?? new GeneralName[0])
                .Where(x => x.TagNo == GeneralName.DirectoryName).Select(x => X509Name.GetInstance(x.Name)).FirstOrDefault();
            return issuer == null ? null : new EName(issuer);
        }

        public List<string> getOCSPAdresses()
        {
            var aia = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess)));
            return aia?.GetAccessDescriptions().Where(x => x.AccessMethod.Equals(AccessDescription.IdADOcsp))
                .Select(x => x.AccessLocation.Name.ToString()).ToList() ?? new List<string>();
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 asX509Certificate2() =>
            new System.Security.Cryptography.X509Certificates.X509Certificate2(getBytes());

        internal bool isCACertificate() => cert.GetBasicConstraints() >= 0;

        private bool hasExtendedKeyUsage(KeyPurposeID purpose) =>
            cert.GetExtendedKeyUsage()?.Any(x => x.Equals(purpose)) ?? false;

        private IEnumerable<string> qcStatementIds()
        {
            var value = cert.GetExtensionValue(X509Extensions.QCStatements);
            if (value == null)
                return new string[0];
            return Asn1Sequence.GetInstance(X509ExtensionUtilities.FromExtensionValue(value))
                .Cast<Asn1Encodable>().Select(x => Org.BouncyCastle.Asn1.X509.Qualified.QCStatement.GetInstance(x).StatementId.Id);
        }

        public override bool Equals(object obj) => obj is ECertificate other && cert.Equals(other.cert);
        public override int GetHashCode() => cert.GetHashCode();
    }

    public class EName
    {
        private readonly X509Name name;

        internal EName(X509Name name) { this.name = name; }

        private string get(DerObjectIdentifier oid) => name.GetValueList(oid).Cast<string>().FirstOrDefault();

        public string getCommonNameAttribute() => get(X509Name.CN);
        public string getSerialNumberAttribute() => get(X509Name.SerialNumber);
        public string getCountryNameAttribute() => get(X509Name.C);
        public string getOrganizationNameAttribute() => get(X509Name.O);
        public string getOrganizationalUnitNameAttribute() => get(X509Name.OU);
        public string getTitleAttribute() => get(X509Name.T);
        public string getSurnameAttribute() => get(X509Name.Surname);
        public string getGivenNameAttribute() => get(X509Name.GivenName);
        public string getNameAttribute() => get(X509Name.Name);
        public string getStateOrProvinceNameAttribute() => get(X509Name.ST);
        public string getLocalityNameAttribute() => get(X509Name.L);
        public string getEmailAttribute() => get(X509Name.EmailAddress);
        public string getDomainComponentAttribute() => get(X509Name.DC);

        /// <summary>The distinguished name as RFC 2253 text, most significant part last.</summary>
        public string stringValue() => name.ToString(true, X509Name.RFC2253Symbols);

        public override string ToString() => stringValue();
    }
}
