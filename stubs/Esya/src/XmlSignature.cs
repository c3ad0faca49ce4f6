// Stand-in for the ESYA e-signature API (XML signatures, XAdES), written from this project's callers
// only. The XML-DSig work is handed to System.Security.Cryptography.Xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.document;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades;

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature
{
    public class C14nMethod
    {
        public static readonly C14nMethod INCLUSIVE = new C14nMethod("http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
        public static readonly C14nMethod EXCLUSIVE_WITH_COMMENTS = new C14nMethod("http://www.w3.org/2001/10/xml-exc-c14n#WithComments");
        public string Url { get; }
        private C14nMethod(string url) { Url = url; }
        public static C14nMethod resolve(string url) => throw new NotImplementedException();
    }

    public class Context
    {
        public Context(Uri baseUri) { BaseUri = baseUri; }
        public Uri BaseUri { get; }
        public Config Config { get; set; }
        public XmlDocument Document { get; set; }
    }

    public class Config
    {
        public Config(string configFile) { }
        public TimestampConfig TimestampConfig { get; set; }
    }

    public class TransformType
    {
        public static readonly TransformType ENVELOPED = new TransformType("http://www.w3.org/2000/09/xmldsig#enveloped-signature");
        public string Url { get; }
        private TransformType(string url) { Url = url; }
    }

    public class Transform
    {
        public Transform(Context context, string url) { Url = url; }
        public string Url { get; }
    }

    public class Transforms
    {
        public Transforms(Context context) { }
        public void addTransform(Transform transform) => throw new NotImplementedException();
    }

    public class DigestMethod
    {
        public static readonly DigestMethod SHA_256 = new DigestMethod("http://www.w3.org/2001/04/xmlenc#sha256");
        public string Url { get; }
        private DigestMethod(string url) { Url = url; }
    }

    public class SignatureMethod
    {
        public static SignatureMethod fromAlgorithmName(string name) => throw new NotImplementedException();
    }

    public class XMLSignature
    {
        public XMLSignature(Context context) => throw new NotImplementedException();
        public XMLSignature(XmlElement element, Context context) => throw new NotImplementedException();
        public static XMLSignature parse(StreamingDocument document, Context context) => throw new NotImplementedException();
        public static XMLSignature parse(XmlDocument document, Context context) => throw new NotImplementedException();
        public DateTime SigningTime { get; set; }
        public XmlElement Element { get; }
        public SignedInfo SignedInfo { get; }
        public QualifyingProperties QualifyingProperties { get; }
        public string Id { get; set; }
        public SignatureType SignatureType { get; }
        public IEnumerable<XMLSignature> AllCounterSignatures { get; }
        public void addDocument(string uri, string mimeType, Transforms transforms, DigestMethod digestMethod, bool includeContent) => throw new NotImplementedException();
        public void addKeyInfo(AsymmetricAlgorithm publicKey) => throw new NotImplementedException();
        public void addKeyInfo(ECertificate certificate) => throw new NotImplementedException();
        public KeyInfo createOrGetKeyInfo() => throw new NotImplementedException();
        public void sign(BaseSigner signer) => throw new NotImplementedException();
        public void upgrade(SignatureType type) => throw new NotImplementedException();
        public XMLSignature createCounterSignature() => throw new NotImplementedException();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.config
{
    public class TimestampConfig
    {
        public TimestampConfig(string host, string user, string password, DigestAlg digestAlg) { }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.document
{
    public class StreamingDocument
    {
        public StreamingDocument(Stream stream, string baseUri, string mimeType, string encoding) => throw new NotImplementedException();
        public byte[] Bytes { get; }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model
{
    public class SignedInfo
    {
        public C14nMethod CanonicalizationMethod { get; set; }
        public SignatureMethod SignatureMethod { get; set; }
        public int ReferenceCount { get; }
        public Reference getReference(int index) => throw new NotImplementedException();
    }

    public class Reference
    {
        public string Type { get; }
        public byte[] DigestValue { get; }
        public void generateDigestValue() => throw new NotImplementedException();
        public void setTransforms(Transforms transforms) => throw new NotImplementedException();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo
{
    public abstract class KeyInfoElement { }

    public class KeyInfo
    {
        public int ElementCount { get; }
        public KeyInfoElement get(int index) => throw new NotImplementedException();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509
{
    public class X509SubjectName
    {
        public X509SubjectName(Context context, string subjectName) => throw new NotImplementedException();
    }

    public class X509Data : KeyInfoElement
    {
        public void add(X509SubjectName subjectName) => throw new NotImplementedException();
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades
{
    public class ClaimedRole
    {
        public ClaimedRole(Context context, string role) => throw new NotImplementedException();
    }

    public class SignerRole
    {
        public SignerRole(Context context, ClaimedRole claimedRole) => throw new NotImplementedException();
    }

    public class SignedSignatureProperties
    {
        public SignerRole SignerRole { get; set; }
    }

    public class QualifyingProperties
    {
        public SignedSignatureProperties SignedSignatureProperties { get; }
    }
}
