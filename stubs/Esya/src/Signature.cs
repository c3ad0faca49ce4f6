// Stand-in for the ESYA e-signature API (signature containers: reading, verifying, upgrading), written
// from this project's callers only. CAdES containers are read with the stand-in's CMS classes; the
// checks are done with BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.signature.attribute;
using tr.gov.tubitak.uekae.esya.api.signature.config;
using CmsSigner = tr.gov.tubitak.uekae.esya.api.cmssignature.signature.Signer;

namespace tr.gov.tubitak.uekae.esya.api.signature
{
    public enum SignatureFormat { CAdES }

    /// <summary>Signature levels; an upgrade to T adds a signature timestamp.</summary>
    public enum SignatureType { BES, T }

    public enum ValidationResultType { VALID = 0, INVALID = 1, INCOMPLETE = 2 }

    public enum ContainerValidationResultType { ALL_VALID, CONTAINS_INVALID, CONTAINS_INCOMPLETE }

    public class SignatureException : ESYAException
    {
        public SignatureException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>Signed data handed to a validation from outside (a detached signature's content or its digest).</summary>
    public interface Signable
    {
        Stream getContent();
        byte[] getDigest(DigestAlg aDigestAlg);
        string getURI();
        string getResourceName();
        string getMimeType();
        void closeContentStream();
    }

    public static class SignatureFactory
    {
        public static SignatureContainer readContainer(SignatureFormat format, Stream stream, Context context)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                try
                {
                    // The format argument only appears in the error message: every stream is
                    // parsed as CMS signed data, whereas the real factory also reads formats other
                    // than CAdES.
                    return new SignatureContainer(new BaseSignedData(ms.ToArray()), context);
                }
                catch (NotSignedDataException ex)
                {
                    throw new SignatureException(format + " imza okunamadı: " + ex.Message, ex);
                }
            }
        }

        /// <summary>Reads a container whose format is found from its content.</summary>
        public static SignatureContainer readContainer(Stream stream, Context context) => readContainer(SignatureFormat.CAdES, stream, context);
    }

    public class SignatureContainer
    {
        private readonly BaseSignedData signedData;
        private readonly Context context;

        internal SignatureContainer(BaseSignedData signedData, Context context)
        {
            this.signedData = signedData;
            this.context = context;
        }

        public List<Signature> getSignatures() => signedData.getAllSigners().Select(x => new Signature(x, context)).ToList();

        public void write(Stream stream)
        {
            var encoded = signedData.getEncoded();
            stream.Write(encoded, 0, encoded.Length);
        }

        public ContainerValidationResult verifyAll()
        {
            var results = new Dictionary<Signature, SignatureValidationResult>();
            foreach (var signature in getSignatures())
                results[signature] = signature.verify();
            return new ContainerValidationResult(results);
        }
    }

    public class Signature
    {
        private readonly CmsSigner signer;
        private readonly Context context;

        internal Signature(CmsSigner signer, Context context)
        {
            this.signer = signer;
            this.context = context;
        }

        public List<Signature> getCounterSignatures() => signer.getCounterSigners().Select(x => new Signature(x, context)).ToList();

        public DateTime? getSigningTime() => signer.getTime();

        public SignatureAlg getSignatureAlg() => signatureAlg();

        public SignatureType getSignatureType() => signer.SignatureTimestamps.Any() ? SignatureType.T : SignatureType.BES;

        public List<TimestampInfo> getAllTimestampInfos() => signer.SignatureTimestamps.Select(x => new TimestampInfo(new TimeStampToken(new CmsSignedData(x)))).ToList();

        /// <summary>Raises the signature to the given level; T adds a timestamp from the context's timestamp settings.</summary>
        public void upgrade(SignatureType type)
        {
            if (type != SignatureType.T)
                throw new SignatureException(type + " türüne yükseltme desteklenmiyor.");
            var tsConfig = context?.getConfig()?.getTimestampConfig();
            if (tsConfig == null)
                throw new SignatureException("Zaman damgası ayarları verilmedi.");
            signer.addSignatureTimestamp(tsConfig.TSSettings);
        }

        private SignatureAlg signatureAlg()
        {
            var digest = DigestAlg.fromOid(signer.DigestAlgorithm.Algorithm);
            return SignatureAlg.fromOid(signer.SignatureAlgorithm.Algorithm)
                ?? (digest == null ? null : SignatureAlg.forKey(signer.getSignerCertificate()?.Bc.GetPublicKey(), digest));
        }

        /// <summary>Checks the message digest, the signature value, the timestamps and the signer's certificate.</summary>
        public SignatureValidationResult verify()
        {
            var details = new List<ValidationResultDetail>();
            var certificate = signer.getSignerCertificate();
            if (certificate == null)
                return new SignatureValidationResult(null, ValidationResultType.INCOMPLETE, "İmza doğrulama", "İmzacı sertifikası bulunamadı.", details);

            var digestAlg = DigestAlg.fromOid(signer.DigestAlgorithm.Algorithm);
            var attr = signer.signedAttribute(CmsAttributes.MessageDigest);
            byte[] expected = attr == null ? null : Asn1OctetString.GetInstance(attr.AttrValues[0]).GetOctets();
            byte[] actual = null;
            if (signer.Parent != null)
                actual = digestAlg.digest(signer.Parent.SignatureValue);
            else if (signer.Owner.getContent() != null)
                actual = digestAlg.digest(signer.Owner.getContent());
            else if (context?.Data != null)
                actual = context.Data.getDigest(digestAlg);
            if (actual == null)
                details.Add(new ValidationResultDetail("Özet değer kontrolü", "İmzalı içerik bulunamadı.", ValidationResultType.INCOMPLETE));
            else
                details.Add(check("Özet değer kontrolü", expected != null && expected.SequenceEqual(actual), "Özet değer doğru.", "Özet değer imzalı içerikle uyuşmuyor."));

            // A timestamp token (e.g. a PDF document timestamp) with outside data: its message imprint must match that data.
            var contentType = signer.signedAttribute(CmsAttributes.ContentType);
            if (context?.Data != null && contentType != null && Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdCTTstInfo.Equals(contentType.AttrValues[0]))
            {
                var imprint = Org.BouncyCastle.Asn1.Tsp.TstInfo.GetInstance(Asn1Object.FromByteArray(signer.Owner.getContent())).MessageImprint;
                details.Add(check("Zaman damgası özet kontrolü", imprint.GetHashedMessage().SequenceEqual(context.Data.getDigest(DigestAlg.fromOid(imprint.HashAlgorithm.Algorithm))), "Zaman damgası imzalı içerikle uyuşuyor.", "Zaman damgası imzalı içerikle uyuşmuyor."));
            }

            bool signatureOk = false;
            try
            {
                var verifier = SignerUtilities.GetSigner(signatureAlg().BcName);
                verifier.Init(false, certificate.Bc.GetPublicKey());
                var data = signer.SignedAttributes.GetEncoded(Asn1Encodable.Der);
                verifier.BlockUpdate(data, 0, data.Length);
                signatureOk = verifier.VerifySignature(signer.SignatureValue);
            }
            catch (Exception) { }
            details.Add(check("İmza değeri kontrolü", signatureOk, "İmza değeri doğru.", "İmza değeri doğrulanamadı."));

            foreach (var timestamp in getAllTimestampInfos())
            {
                bool ok = false;
                try
                {
                    var imprint = timestamp.Token.TimeStampInfo.GetMessageImprintDigest();
                    ok = imprint.SequenceEqual(timestamp.getDigestAlg().digest(signer.SignatureValue));
                    timestamp.Token.Validate(timestamp.getTimestampCertificate().Bc);
                }
                catch (Exception) { ok = false; }
                details.Add(check("Zaman damgası kontrolü", ok, "Zaman damgası doğru.", "Zaman damgası doğrulanamadı."));
            }

            var validationSystem = CertificateValidation.createValidationSystem(null);
            validationSystem.setBaseValidationTime(signer.getTime() ?? DateTime.Now);
            var status = CertificateValidation.validateCertificate(validationSystem, certificate);
            details.AddRange(status.getDetails().Select(x => check(x.getCheckText(), x.isSuccessful(), x.getResultText(), x.getResultText())));

            var type = details.Any(x => x.getResultType() == ValidationResultType.INVALID) ? ValidationResultType.INVALID
                : details.Any(x => x.getResultType() == ValidationResultType.INCOMPLETE) ? ValidationResultType.INCOMPLETE
                : ValidationResultType.VALID;
            var result = type == ValidationResultType.VALID ? "İmza geçerli." : type == ValidationResultType.INVALID ? "İmza geçersiz." : "İmza doğrulanamadı.";
            return new SignatureValidationResult(status, type, "İmza doğrulama", result, details);
        }

        private static ValidationResultDetail check(string text, bool ok, string success, string failure) =>
            new ValidationResultDetail(text, ok ? success : failure, ok ? ValidationResultType.VALID : ValidationResultType.INVALID);
    }

    public class ValidationResultDetail
    {
        private readonly string checkMessage;
        private readonly string checkResult;
        private readonly ValidationResultType resultType;

        internal ValidationResultDetail(string checkMessage, string checkResult, ValidationResultType resultType)
        {
            this.checkMessage = checkMessage;
            this.checkResult = checkResult;
            this.resultType = resultType;
        }

        public string getCheckMessage() => checkMessage;
        public string getCheckResult() => checkResult;
        public ValidationResultType getResultType() => resultType;
    }

    public class SignatureValidationResult : ValidationResultDetail
    {
        private readonly CertificateStatusInfo certificateStatusInfo;
        private readonly List<ValidationResultDetail> details;

        internal SignatureValidationResult(CertificateStatusInfo certificateStatusInfo, ValidationResultType type, string message, string result, List<ValidationResultDetail> details)
            : base(message, result, type)
        {
            this.certificateStatusInfo = certificateStatusInfo;
            this.details = details;
        }

        public CertificateStatusInfo getCertificateStatusInfo() => certificateStatusInfo;
        public List<ValidationResultDetail> getDetails() => details;
    }

    public class ContainerValidationResult
    {
        private readonly Dictionary<Signature, SignatureValidationResult> results;
        internal ContainerValidationResult(Dictionary<Signature, SignatureValidationResult> results) { this.results = results; }

        public Dictionary<Signature, SignatureValidationResult> getSignatureValidationResults() => results;

        /// <summary>ALL_VALID only when every signature and every counter-signature is valid.</summary>
        public ContainerValidationResultType getResultType()
        {
            var all = results.Select(x => x.Value.getResultType()).Concat(results.Keys.SelectMany(counterResults)).ToList();
            return all.Contains(ValidationResultType.INVALID) ? ContainerValidationResultType.CONTAINS_INVALID
                : all.Contains(ValidationResultType.INCOMPLETE) ? ContainerValidationResultType.CONTAINS_INCOMPLETE
                : ContainerValidationResultType.ALL_VALID;
        }

        private static IEnumerable<ValidationResultType> counterResults(Signature signature) =>
            signature.getCounterSignatures().SelectMany(x => new[] { x.verify().getResultType() }.Concat(counterResults(x)));
    }
}

namespace tr.gov.tubitak.uekae.esya.api.signature.attribute
{
    public class TimestampInfo
    {
        internal TimeStampToken Token { get; }
        internal TimestampInfo(TimeStampToken token) { Token = token; }

        public ECertificate getTimestampCertificate()
        {
            var sid = Token.SignerID;
            var match = Token.GetCertificates().EnumerateMatches(sid).FirstOrDefault();
            return match == null ? null : new ECertificate(match.GetEncoded());
        }

        /// <summary>The time of the timestamp, in milliseconds since 1970-01-01 UTC.</summary>
        public long getTimestampTime() => (long)(Token.TimeStampInfo.GenTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        public DigestAlg getDigestAlg() => DigestAlg.fromOid(new DerObjectIdentifier(Token.TimeStampInfo.MessageImprintAlgOid));
    }
}

namespace tr.gov.tubitak.uekae.esya.api.signature.config
{
    public class TimestampConfig
    {
        internal infra.tsclient.TSSettings TSSettings { get; }

        public TimestampConfig(string host, string user, string password, DigestAlg digestAlg)
        {
            int.TryParse(user, out var customerId);
            TSSettings = new infra.tsclient.TSSettings(host, customerId, password, digestAlg);
        }
    }

    /// <summary>Signature settings read from the configuration file the library writes.</summary>
    public class Config
    {
        private TimestampConfig timestampConfig;
        public Config(string configFile)
        {
            // Only checks that the file exists and reads nothing from it, so the timestamp
            // settings must come through setTimestampConfig, whereas the real class loads its
            // settings from this file.
            if (!File.Exists(configFile))
                throw new ESYAException("Yapılandırma dosyası bulunamadı: " + configFile);
        }
        public void setTimestampConfig(TimestampConfig config) { timestampConfig = config; }
        public TimestampConfig getTimestampConfig() => timestampConfig;
    }

    public class Context
    {
        private readonly Uri baseUri;
        private Config config;
        internal Signable Data { get; private set; }

        public Context(Uri baseUri) { this.baseUri = baseUri; }
        public void setConfig(Config aConfig) { config = aConfig; }
        public Config getConfig() => config;
        public void setData(Signable data) { Data = data; }
    }
}
