// Stand-in for the ESYA e-signature API (common, crypto and ASN.1 parts), written from this project's
// callers only. Cryptography is handed to BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace tr.gov.tubitak.uekae.esya.api.common
{
    /// <summary>Base of the stand-in's own exceptions.</summary>
    public class ESYAException : Exception
    {
        public ESYAException(string message, Exception inner = null) : base(message, inner) { }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.common.crypto
{
    public interface IAlgorithmParameterSpec { }

    /// <summary>Signs the bytes it is handed (for CMS: the DER of the signed attributes).</summary>
    public interface BaseSigner
    {
        byte[] sign(byte[] aData);
        string getSignatureAlgorithmStr();
        IAlgorithmParameterSpec getAlgorithmParameterSpec();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.common.util
{
    /// <summary>Stands in for the API's licence check: it refuses every licence.</summary>
    public static class LicenseUtil
    {
        public static void setLicenseXml(Stream licenseXml)
        {
            licenseXml?.Dispose();
            // Disposes the stream and then throws for any input, valid licence or not, whereas the
            // real API loads the licence and returns normally when it is valid.
            throw new common.ESYAException("Lisans geçersiz: bu kurulumda e-imza API lisansı yok.");
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto.alg
{
    public class DigestAlg
    {
        public static readonly DigestAlg SHA1 = new DigestAlg("SHA-1", OiwObjectIdentifiers.IdSha1);
        public static readonly DigestAlg SHA224 = new DigestAlg("SHA-224", NistObjectIdentifiers.IdSha224);
        public static readonly DigestAlg SHA256 = new DigestAlg("SHA-256", NistObjectIdentifiers.IdSha256);
        public static readonly DigestAlg SHA384 = new DigestAlg("SHA-384", NistObjectIdentifiers.IdSha384);
        public static readonly DigestAlg SHA512 = new DigestAlg("SHA-512", NistObjectIdentifiers.IdSha512);
        private static readonly DigestAlg[] all = { SHA1, SHA224, SHA256, SHA384, SHA512 };

        private readonly string name;
        internal DerObjectIdentifier Oid { get; }

        private DigestAlg(string name, DerObjectIdentifier oid) { this.name = name; Oid = oid; }

        public string getName() => name;

        public static DigestAlg fromName(string name)
        {
            var alg = all.FirstOrDefault(x => string.Equals(x.name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (alg == null)
                throw new ArgumentException("Unknown digest algorithm: " + name);
            return alg;
        }

        internal static DigestAlg fromOid(DerObjectIdentifier oid) => all.FirstOrDefault(x => x.Oid.Equals(oid));

        internal byte[] digest(byte[] data) => DigestUtilities.CalculateDigest(Oid, data);

        internal byte[] digest(Stream data)
        {
            var d = DigestUtilities.GetDigest(Oid);
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
                d.BlockUpdate(buffer, 0, read);
            return DigestUtilities.DoFinal(d);
        }
    }

    public class AsymmetricAlg
    {
        public static readonly AsymmetricAlg RSA = new AsymmetricAlg("RSA");
        public static readonly AsymmetricAlg ECDSA = new AsymmetricAlg("ECDSA");
        private readonly string name;
        private AsymmetricAlg(string name) { this.name = name; }
        public string getName() => name;
    }

    /// <summary>Signature algorithms named as "KEY-with-DIGEST", e.g. "RSA-with-SHA256".</summary>
    public class SignatureAlg
    {
        public static readonly SignatureAlg RSA_SHA1 = new SignatureAlg(AsymmetricAlg.RSA, DigestAlg.SHA1, PkcsObjectIdentifiers.Sha1WithRsaEncryption);
        public static readonly SignatureAlg RSA_SHA256 = new SignatureAlg(AsymmetricAlg.RSA, DigestAlg.SHA256, PkcsObjectIdentifiers.Sha256WithRsaEncryption);
        public static readonly SignatureAlg RSA_SHA384 = new SignatureAlg(AsymmetricAlg.RSA, DigestAlg.SHA384, PkcsObjectIdentifiers.Sha384WithRsaEncryption);
        public static readonly SignatureAlg RSA_SHA512 = new SignatureAlg(AsymmetricAlg.RSA, DigestAlg.SHA512, PkcsObjectIdentifiers.Sha512WithRsaEncryption);
        public static readonly SignatureAlg ECDSA_SHA256 = new SignatureAlg(AsymmetricAlg.ECDSA, DigestAlg.SHA256, X9ObjectIdentifiers.ECDsaWithSha256);
        public static readonly SignatureAlg ECDSA_SHA384 = new SignatureAlg(AsymmetricAlg.ECDSA, DigestAlg.SHA384, X9ObjectIdentifiers.ECDsaWithSha384);
        public static readonly SignatureAlg ECDSA_SHA512 = new SignatureAlg(AsymmetricAlg.ECDSA, DigestAlg.SHA512, X9ObjectIdentifiers.ECDsaWithSha512);
        private static readonly SignatureAlg[] all = { RSA_SHA1, RSA_SHA256, RSA_SHA384, RSA_SHA512, ECDSA_SHA256, ECDSA_SHA384, ECDSA_SHA512 };

        private readonly AsymmetricAlg asymmetricAlg;
        internal DigestAlg DigestAlg { get; }
        internal DerObjectIdentifier Oid { get; }

        private SignatureAlg(AsymmetricAlg asymmetricAlg, DigestAlg digestAlg, DerObjectIdentifier oid)
        {
            this.asymmetricAlg = asymmetricAlg;
            DigestAlg = digestAlg;
            Oid = oid;
        }

        public string getName() => asymmetricAlg.getName() + "-with-" + DigestAlg.getName().Replace("-", "");

        public AsymmetricAlg getAsymmetricAlg() => asymmetricAlg;

        /// <summary>The BouncyCastle name of the algorithm, e.g. "SHA256WITHRSA".</summary>
        internal string BcName => DigestAlg.getName().Replace("-", "") + "WITH" + asymmetricAlg.getName();

        internal static SignatureAlg fromName(string name)
        {
            var alg = all.FirstOrDefault(x => string.Equals(x.getName(), name, StringComparison.OrdinalIgnoreCase));
            if (alg == null)
                throw new ArgumentException("Unknown signature algorithm: " + name);
            return alg;
        }

        internal static SignatureAlg fromOid(DerObjectIdentifier oid) => all.FirstOrDefault(x => x.Oid.Equals(oid));

        /// <summary>A public key algorithm (rsaEncryption, id-ecPublicKey) gives the SHA-256 signature of that key type.</summary>
        public static SignatureAlg fromAlgorithmIdentifier(esya.asn.x509.AlgorithmIdentifier algorithmIdentifier)
        {
            var oid = algorithmIdentifier.Value.Algorithm;
            SignatureAlg alg = oid.Equals(PkcsObjectIdentifiers.RsaEncryption) ? RSA_SHA256
                : oid.Equals(X9ObjectIdentifiers.IdECPublicKey) ? ECDSA_SHA256
                : fromOid(oid);
            if (alg == null)
                throw new ArgumentException("Unknown algorithm: " + oid.Id);
            return alg;
        }

        /// <summary>The signature algorithm itself, as the first of the pair (algorithm, parameters) callers read.</summary>
        public SignatureAlg getmObj1() => this;

        internal static SignatureAlg forKey(AsymmetricKeyParameter key, DigestAlg digestAlg)
        {
            var asym = key is Org.BouncyCastle.Crypto.Parameters.ECKeyParameters ? AsymmetricAlg.ECDSA : AsymmetricAlg.RSA;
            return all.First(x => x.asymmetricAlg == asym && x.DigestAlg == digestAlg);
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto.util
{
    public static class DigestUtil
    {
        public static byte[] digest(DigestAlg digestAlg, byte[] data) => digestAlg.digest(data);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto
{
    /// <summary>A BaseSigner over a software private key (the stand-in's cards use it).</summary>
    public class SoftKeySigner : BaseSigner
    {
        private readonly AsymmetricKeyParameter privateKey;
        private readonly SignatureAlg signatureAlg;

        public SoftKeySigner(AsymmetricKeyParameter privateKey, string signatureAlgorithm)
        {
            this.privateKey = privateKey;
            signatureAlg = SignatureAlg.fromName(signatureAlgorithm);
        }

        public byte[] sign(byte[] aData)
        {
            var signer = SignerUtilities.GetSigner(signatureAlg.BcName);
            signer.Init(true, privateKey);
            signer.BlockUpdate(aData, 0, aData.Length);
            return signer.GenerateSignature();
        }

        public string getSignatureAlgorithmStr() => signatureAlg.getName();

        public IAlgorithmParameterSpec getAlgorithmParameterSpec() => null;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.asn.pkcs8
{
    /// <summary>A private key as the software cards hold it.</summary>
    public class EPrivateKeyInfo
    {
        public EPrivateKeyInfo(AsymmetricKeyParameter key) { Key = key; }
        public AsymmetricKeyParameter Key { get; }
    }
}

namespace tr.gov.tubitak.uekae.esya.asn.x509
{
    public class AlgorithmIdentifier
    {
        public AlgorithmIdentifier(Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier value) { Value = value; }
        public Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier Value { get; }
    }
}

namespace tr.gov.tubitak.uekae.esya.asn.pkcs1
{
    public class RSAPrivateKey
    {
        public RSAPrivateKey(RsaPrivateKeyStructure value) { Value = value; }
        public RsaPrivateKeyStructure Value { get; }
    }
}
