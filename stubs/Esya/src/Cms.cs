// Stand-in for the ESYA e-signature API (CMS / CAdES signatures), written from this project's callers
// only. The CMS structures are built and read with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using tr.gov.tubitak.uekae.esya.api.asn.profile;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.crypto.util;
using tr.gov.tubitak.uekae.esya.api.infra.mobile;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using BcContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using Time = Org.BouncyCastle.Asn1.Cms.Time;

namespace tr.gov.tubitak.uekae.esya.api.cmssignature
{
    public interface ISignable
    {
        byte[] getContentData();
        Stream getAsInputStream();
        byte[] getMessageDigest(DigestAlg aDigestAlg);
    }

    public class SignableByteArray : ISignable
    {
        private readonly byte[] data;
        public SignableByteArray(byte[] data) { this.data = data ?? throw new ArgumentNullException(nameof(data)); }
        public byte[] getContentData() => data;
        public Stream getAsInputStream() => new MemoryStream(data, false);
        public byte[] getMessageDigest(DigestAlg aDigestAlg) => DigestUtil.digest(aDigestAlg, data);
    }

    public class SignableFile : ISignable
    {
        private readonly FileInfo file;
        public SignableFile(FileInfo file) { this.file = file ?? throw new ArgumentNullException(nameof(file)); }
        public byte[] getContentData() => File.ReadAllBytes(file.FullName);
        public Stream getAsInputStream() => file.OpenRead();
        public byte[] getMessageDigest(DigestAlg aDigestAlg)
        {
            using (var s = file.OpenRead())
                return aDigestAlg.digest(s);
        }
    }

    public class NotSignedDataException : ESYAException
    {
        public NotSignedDataException(string message, Exception inner = null) : base(message, inner) { }
    }

}

namespace tr.gov.tubitak.uekae.esya.api.cmssignature.signature
{
    /// <summary>A CMS SignedData: its content, certificates and signers.</summary>
    public class BaseSignedData
    {
        private readonly List<Signer> signers = new List<Signer>();
        private readonly List<ECertificate> certificates = new List<ECertificate>();
        private DerObjectIdentifier contentType = CmsObjectIdentifiers.Data;
        private byte[] content;
        private ISignable signable;

        public BaseSignedData() { }

        /// <summary>Reads an encoded SignedData (bytes after it, e.g. a PDF signature's zero padding, are left unread); anything
        /// else ends in NotSignedDataException.</summary>
        public BaseSignedData(byte[] encoded)
        {
            SignedData signedData;
            try
            {
                var contentInfo = BcContentInfo.GetInstance(new Asn1InputStream(encoded).ReadObject());
                if (!contentInfo.ContentType.Equals(CmsObjectIdentifiers.SignedData))
                    throw new NotSignedDataException("İçerik imzalı veri değil.");
                signedData = SignedData.GetInstance(contentInfo.Content);
            }
            catch (NotSignedDataException) { throw; }
            catch (Exception ex)
            {
                throw new NotSignedDataException("İçerik imzalı veri değil.", ex);
            }
            contentType = signedData.EncapContentInfo.ContentType;
            content = (signedData.EncapContentInfo.Content as Asn1OctetString)?.GetOctets();
            if (signedData.Certificates != null)
                certificates.AddRange(signedData.Certificates.Cast<Asn1Encodable>().Select(x => new ECertificate(x.GetEncoded(Asn1Encodable.Der))));
            signers.AddRange(signedData.SignerInfos.Cast<Asn1Encodable>().Select(x => new Signer(this, null, SignerInfo.GetInstance(x))));
        }

        public void addContent(ISignable aContent, bool includeContent = true)
        {
            signable = aContent;
            content = includeContent ? aContent.getContentData() : null;
        }

        /// <summary>The attached content, or null for a detached signature.</summary>
        public byte[] getContent() => content;

        public List<Signer> getAllSigners() => signers;

        internal List<ECertificate> Certificates => certificates;

        /// <summary>The digest of the signed content, from the ISignable given or the attached content.</summary>
        internal byte[] contentDigest(DigestAlg alg)
        {
            if (signable != null)
                return signable.getMessageDigest(alg);
            if (content != null)
                return alg.digest(content);
            throw new ESYAException("İmzalanacak içerik yok.");
        }

        public void addSigner(ESignatureType aType, ECertificate aCert, BaseSigner aSigner, List<IAttribute> aOptionalAttributes, Dictionary<string, object> aParameters)
        {
            var signer = Signer.create(this, null, aType, aCert, aSigner, aOptionalAttributes, aParameters, contentDigest, contentType);
            signers.Add(signer);
        }

        internal void addCertificate(ECertificate certificate)
        {
            if (certificate != null && !certificates.Contains(certificate))
                certificates.Add(certificate);
        }

        public byte[] getEncoded()
        {
            var digestAlgorithms = new Asn1EncodableVector();
            foreach (var id in signers.Select(x => x.DigestAlgorithm).GroupBy(x => x.Algorithm.Id).Select(x => x.First()))
                digestAlgorithms.Add(id);
            var certs = new Asn1EncodableVector();
            foreach (var c in certificates)
                certs.Add(X509CertificateStructure.GetInstance(c.getBytes()));
            var infos = new Asn1EncodableVector();
            foreach (var s in signers)
                infos.Add(s.toSignerInfo());
            var encap = new BcContentInfo(contentType, content == null ? null : new DerOctetString(content));
            var signedData = new SignedData(new DerSet(digestAlgorithms), encap, certificates.Count == 0 ? null : new DerSet(certs), null, new DerSet(infos));
            return new BcContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
        }
    }

    /// <summary>CMS signature types. The types above BES carry a signature timestamp.</summary>
    public class ESignatureType
    {
        public static readonly ESignatureType TYPE_BES = new ESignatureType("TYPE_BES", false);
        public static readonly ESignatureType Detached = new ESignatureType("Detached", false);
        public static readonly ESignatureType T = new ESignatureType("T", true);
        public static readonly ESignatureType CadesC = new ESignatureType("CadesC", true);
        public static readonly ESignatureType CadesA = new ESignatureType("CadesA", true);
        public static readonly ESignatureType XadesT = new ESignatureType("XadesT", true);
        private static readonly ESignatureType[] all = { TYPE_BES, Detached, T, CadesC, CadesA, XadesT };

        private readonly string typeName;
        internal bool HasTimestamp { get; }

        private ESignatureType(string name, bool hasTimestamp) { typeName = name; HasTimestamp = hasTimestamp; }

        public string name() => typeName;
        public static ESignatureType[] values() => (ESignatureType[])all.Clone();
        public override string ToString() => typeName;
    }

    /// <summary>One SignerInfo of a SignedData, with its counter-signers.</summary>
    public class Signer
    {
        private readonly BaseSignedData owner;
        private readonly Signer parent;
        private readonly SignerIdentifier sid;
        private readonly Asn1Set signedAttributes;
        private readonly AlgorithmIdentifier signatureAlgorithm;
        private readonly byte[] signature;
        private readonly List<Attribute> unsignedAttributes = new List<Attribute>();
        private readonly List<Signer> counterSigners = new List<Signer>();

        internal AlgorithmIdentifier DigestAlgorithm { get; }
        internal byte[] SignatureValue => signature;
        internal Signer Parent => parent;
        internal BaseSignedData Owner => owner;

        internal Signer(BaseSignedData owner, Signer parent, SignerInfo info)
        {
            this.owner = owner;
            this.parent = parent;
            sid = info.SignerID;
            DigestAlgorithm = info.DigestAlgorithm;
            signedAttributes = info.AuthenticatedAttributes;
            signatureAlgorithm = info.DigestEncryptionAlgorithm;
            signature = info.EncryptedDigest.GetOctets();
            if (info.UnauthenticatedAttributes != null)
            {
                foreach (var attr in info.UnauthenticatedAttributes.Cast<Asn1Encodable>().Select(Attribute.GetInstance))
                {
                    if (attr.AttrType.Equals(CmsAttributes.CounterSignature))
                        counterSigners.AddRange(attr.AttrValues.Cast<Asn1Encodable>().Select(x => new Signer(owner, this, SignerInfo.GetInstance(x))));
                    else
                        unsignedAttributes.Add(attr);
                }
            }
        }

        /// <summary>
        /// Builds and signs a SignerInfo. The signed attributes are worked out and signed before the
        /// certificate is required, so a signer that only looks at the data to be signed still sees it.
        /// </summary>
        internal static Signer create(BaseSignedData owner, Signer parent, ESignatureType type, ECertificate cert, BaseSigner baseSigner,
            List<IAttribute> optionalAttributes, Dictionary<string, object> parameters, Func<DigestAlg, byte[]> digestOfContent, DerObjectIdentifier contentType)
        {
            parameters = parameters ?? new Dictionary<string, object>();
            var signatureAlg = SignatureAlg.fromName(baseSigner.getSignatureAlgorithmStr());
            var digestAlg = signatureAlg.DigestAlg;

            if (cert == null && baseSigner is MobileSigner mobileSigner)
                cert = mobileSigner.getSigningCertificate();

            if (cert != null && parameters.TryGetValue(EParameters.P_VALIDATE_CERTIFICATE_BEFORE_SIGNING, out var validate) && validate is bool v && v)
            {
                var policy = parameters.TryGetValue(EParameters.P_CERT_VALIDATION_POLICY, out var p) ? p as ValidationPolicy : null;
                var status = CertificateValidation.validateCertificate(CertificateValidation.createValidationSystem(policy ?? new ValidationPolicy()), cert);
                if (!status.getDetails().All(x => x.isSuccessful()))
                    throw new ESYAException("İmzacı sertifikası doğrulanamadı.");
            }

            var optional = (optionalAttributes ?? new List<IAttribute>()).Cast<EAttribute>().ToList();
            var attributes = new Asn1EncodableVector();
            if (parent == null)
                attributes.Add(new Attribute(CmsAttributes.ContentType, new DerSet(contentType)));
            var signingTime = optional.OfType<SigningTimeAttr>().LastOrDefault() ?? new SigningTimeAttr(DateTime.UtcNow);
            attributes.Add(signingTime.toAttribute());
            attributes.Add(new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digestOfContent(digestAlg)))));
            if (cert != null)
            {
                var essCertId = new EssCertIDv2(new AlgorithmIdentifier(digestAlg.Oid), digestAlg.digest(cert.getBytes()),
                    new IssuerSerial(new GeneralNames(new GeneralName(cert.Bc.IssuerDN)), new DerInteger(cert.getSerialNumber())));
                attributes.Add(new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[] { essCertId }))));
            }
            foreach (var attr in optional.Where(x => !(x is SigningTimeAttr)))
                attributes.Add(attr.toAttribute());
            var signedAttributes = new DerSet(attributes);

            var signatureValue = baseSigner.sign(signedAttributes.GetEncoded(Asn1Encodable.Der)) ?? new byte[0];
            if (cert == null)
                throw new ESYAException("İmzacı sertifikası bulunamadı.");

            var info = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(cert.Bc.IssuerDN, cert.getSerialNumber())),
                new AlgorithmIdentifier(digestAlg.Oid, DerNull.Instance), signedAttributes,
                new AlgorithmIdentifier(signatureAlg.Oid), new DerOctetString(signatureValue), (Asn1Set)null);
            var signer = new Signer(owner, parent, info);
            owner.addCertificate(cert);
            if (type.HasTimestamp)
                signer.addSignatureTimestamp(parameters);
            return signer;
        }

        /// <summary>Adds a signature timestamp over the signature value, from the P_TSS_INFO settings.</summary>
        internal void addSignatureTimestamp(Dictionary<string, object> parameters)
        {
            object settings = null;
            if (parameters == null || !parameters.TryGetValue(EParameters.P_TSS_INFO, out settings) || !(settings is TSSettings))
                throw new ESYAException("Zaman damgası sunucusu ayarları [P_TSS_INFO] verilmedi.");
            addSignatureTimestamp((TSSettings)settings);
        }

        internal void addSignatureTimestamp(TSSettings settings)
        {
            var client = new TSClient();
            client.setDefaultSettings(settings);
            var token = client.timestamp(settings.getDigestAlg().digest(signature)).getContentInfo();
            unsignedAttributes.Add(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token.getEncoded()))));
        }

        /// <summary>The signature timestamp tokens (ContentInfo DER) the signer carries.</summary>
        internal IEnumerable<byte[]> SignatureTimestamps => unsignedAttributes
            .Where(x => x.AttrType.Equals(PkcsObjectIdentifiers.IdAASignatureTimeStampToken))
            .SelectMany(x => x.AttrValues.Cast<Asn1Encodable>()).Select(x => x.GetEncoded(Asn1Encodable.Der));

        internal Attribute signedAttribute(DerObjectIdentifier type) =>
            signedAttributes?.Cast<Asn1Encodable>().Select(Attribute.GetInstance).FirstOrDefault(x => x.AttrType.Equals(type));

        internal Asn1Set SignedAttributes => signedAttributes;
        internal AlgorithmIdentifier SignatureAlgorithm => signatureAlgorithm;

        public void addCounterSigner(ESignatureType aType, ECertificate aCert, BaseSigner aSigner, List<IAttribute> aOptionalAttributes, Dictionary<string, object> aParameters)
        {
            counterSigners.Add(create(owner, this, aType, aCert, aSigner, aOptionalAttributes, aParameters, alg => alg.digest(signature), null));
        }

        public List<Signer> getCounterSigners() => counterSigners;

        public DateTime? getTime()
        {
            var attr = signedAttribute(CmsAttributes.SigningTime);
            return attr == null ? (DateTime?)null : Time.GetInstance(attr.AttrValues[0]).ToDateTime().ToLocalTime();
        }

        public ECertificate getSignerCertificate()
        {
            var issuerSerial = IssuerAndSerialNumber.GetInstance(sid.ID);
            return owner.Certificates.FirstOrDefault(c => c.getSerialNumber().Equals(issuerSerial.SerialNumber.Value) && c.Bc.IssuerDN.Equivalent(issuerSerial.Name));
        }

        /// <summary>
        /// This stub reports only T when a signature timestamp is present and TYPE_BES otherwise,
        /// so higher levels still read as T, unlike the library, which tells its further signature
        /// levels apart.
        /// </summary>
        public ESignatureType getType() => SignatureTimestamps.Any() ? ESignatureType.T : ESignatureType.TYPE_BES;

        public bool isCounterSignature() => parent != null;

        /// <summary>A signer that names a Turkish e-signature profile policy.</summary>
        public bool isTurkishProfile()
        {
            var policy = signedAttribute(PkcsObjectIdentifiers.IdAAEtsSigPolicyID);
            return policy != null && TurkishESigProfile.isProfileOid(Org.BouncyCastle.Asn1.Esf.SignaturePolicyIdentifier.GetInstance(policy.AttrValues[0]).SignaturePolicyId?.SigPolicyIdentifier);
        }

        internal SignerInfo toSignerInfo()
        {
            var unsigned = new Asn1EncodableVector();
            foreach (var attr in unsignedAttributes)
                unsigned.Add(attr);
            foreach (var counter in counterSigners)
                unsigned.Add(new Attribute(CmsAttributes.CounterSignature, new DerSet(counter.toSignerInfo())));
            return new SignerInfo(sid, DigestAlgorithm, signedAttributes, signatureAlgorithm, new DerOctetString(signature), unsigned.Count == 0 ? null : new DerSet(unsigned));
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.cmssignature.attribute
{
    /// <summary>Keys of the signing parameter map.</summary>
    public static class EParameters
    {
        public const string P_CERT_VALIDATION_POLICY = "P_CERT_VALIDATION_POLICY";
        public const string P_VALIDATE_CERTIFICATE_BEFORE_SIGNING = "P_VALIDATE_CERTIFICATE_BEFORE_SIGNING";
        public const string P_TSS_INFO = "P_TSS_INFO";
    }

    public interface IAttribute { }

    public abstract class EAttribute : IAttribute
    {
        internal abstract Attribute toAttribute();
    }

    public class SigningTimeAttr : EAttribute
    {
        private readonly DateTime time;
        public SigningTimeAttr(DateTime? time) { this.time = (time ?? DateTime.UtcNow).ToUniversalTime(); }
        internal override Attribute toAttribute() => new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(time)));
    }

    public class SignaturePolicyIdentifierAttr : EAttribute
    {
        private readonly TurkishESigProfile profile;
        public SignaturePolicyIdentifierAttr(TurkishESigProfile profile) { this.profile = profile; }
        internal override Attribute toAttribute() => new Attribute(PkcsObjectIdentifiers.IdAAEtsSigPolicyID, new DerSet(profile.toPolicyIdentifier()));
    }
}

namespace tr.gov.tubitak.uekae.esya.api.asn.profile
{
    /// <summary>The Turkish e-signature profiles a signature may name as its policy.</summary>
    public class TurkishESigProfile
    {
        public static readonly TurkishESigProfile P4_1 = new TurkishESigProfile("2.16.792.1.61.0.1.5070.3.3.1");
        private readonly DerObjectIdentifier oid;
        private TurkishESigProfile(string oid) { this.oid = new DerObjectIdentifier(oid); }

        internal static bool isProfileOid(DerObjectIdentifier oid) => oid != null && oid.Id.StartsWith("2.16.792.1.61.0.1.5070.3.");

        internal Org.BouncyCastle.Asn1.Esf.SignaturePolicyIdentifier toPolicyIdentifier() =>
            new Org.BouncyCastle.Asn1.Esf.SignaturePolicyIdentifier(new Org.BouncyCastle.Asn1.Esf.SignaturePolicyId(oid,
                new Org.BouncyCastle.Asn1.Esf.OtherHashAlgAndValue(new AlgorithmIdentifier(DigestAlg.SHA256.Oid), new DerOctetString(DigestAlg.SHA256.digest(oid.GetEncoded())))));
    }
}
