// Stand-in for the ESYA e-signature API (XML signatures, XAdES), written from this project's callers
// only: enveloped XML-DSig signatures with XAdES qualifying properties (signing time, signing
// certificate, signer role), counter-signatures and signature timestamps. Canonicalization is handed to
// System.Security.Cryptography.Xml's transforms; digests and the signed SignedInfo bytes are made the
// way its SignedXml checks them (a copy of the element with the namespace declarations in scope).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Dsig = System.Security.Cryptography.Xml;
using System.Xml;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.document;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades;

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature
{
    /// <summary>DOM and canonicalization helpers of the stand-in.</summary>
    internal static class Dom
    {
        internal const string Ds = "http://www.w3.org/2000/09/xmldsig#", Xades = "http://uri.etsi.org/01903/v1.3.2#";
        internal const string Usp = "ds:Object/xades:QualifyingProperties/xades:UnsignedProperties/xades:UnsignedSignatureProperties";

        internal static XmlElement Add(XmlNode parent, string ns, string name, string text = null, XmlNode before = null)
        {
            var e = (parent as XmlDocument ?? parent.OwnerDocument).CreateElement(ns == Ds ? "ds" : "xades", name, ns);
            if (text != null)
                e.InnerText = text;
            parent.InsertBefore(e, before);
            return e;
        }

        internal static XmlElement Child(XmlNode parent, string ns, string name) =>
            parent?.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == name && x.NamespaceURI == ns);

        internal static XmlNodeList Select(XmlNode node, string path)
        {
            var nsm = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            nsm.AddNamespace("ds", Ds);
            nsm.AddNamespace("xades", Xades);
            return node.SelectNodes(path, nsm);
        }

        internal static string NewId(string kind) => kind + "-" + Guid.NewGuid().ToString("N");

        /// <summary>The canonical bytes of an element: a copy of it, given the namespace and xml: declarations in scope.</summary>
        internal static byte[] C14n(XmlElement element, string algorithm)
        {
            var copy = new XmlDocument { PreserveWhitespace = true };
            copy.LoadXml(element.OuterXml);
            for (var a = element.ParentNode as XmlElement; a != null; a = a.ParentNode as XmlElement)
                foreach (XmlAttribute at in a.Attributes)
                    if ((at.Prefix == "xmlns" || at.Name == "xmlns" || at.Prefix == "xml") && !copy.DocumentElement.HasAttribute(at.Name))
                        copy.DocumentElement.SetAttributeNode((XmlAttribute)copy.ImportNode(at, true));
            return C14n(copy, algorithm);
        }

        internal static byte[] C14n(XmlDocument document, string algorithm)
        {
            Dsig.Transform t = algorithm == C14nMethod.INCLUSIVE.Url ? new Dsig.XmlDsigC14NTransform()
                : algorithm == C14nMethod.INCLUSIVE_WITH_COMMENTS.Url ? new Dsig.XmlDsigC14NTransform(true)
                : algorithm == C14nMethod.EXCLUSIVE.Url ? new Dsig.XmlDsigExcC14NTransform()
                : (Dsig.Transform)new Dsig.XmlDsigExcC14NTransform(true);
            t.LoadInput(document);
            using (var output = (Stream)t.GetOutput(typeof(Stream)))
            using (var ms = new MemoryStream())
            {
                output.CopyTo(ms);
                return ms.ToArray();
            }
        }

        internal static byte[] Hash(string url, byte[] data)
        {
            using (var h = (HashAlgorithm)CryptoConfig.CreateFromName(url) ?? throw new ESYAException("Desteklenmeyen özet yöntemi: " + url))
                return h.ComputeHash(data);
        }
    }

    public class C14nMethod
    {
        public static readonly C14nMethod INCLUSIVE = new C14nMethod("http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
        internal static readonly C14nMethod INCLUSIVE_WITH_COMMENTS = new C14nMethod(INCLUSIVE.Url + "#WithComments");
        internal static readonly C14nMethod EXCLUSIVE = new C14nMethod("http://www.w3.org/2001/10/xml-exc-c14n#");
        public static readonly C14nMethod EXCLUSIVE_WITH_COMMENTS = new C14nMethod("http://www.w3.org/2001/10/xml-exc-c14n#WithComments");
        public string Url { get; }
        private C14nMethod(string url) { Url = url; }

        public static C14nMethod resolve(string url) =>
            new[] { INCLUSIVE, INCLUSIVE_WITH_COMMENTS, EXCLUSIVE, EXCLUSIVE_WITH_COMMENTS }.FirstOrDefault(x => x.Url == url)
            ?? throw new ArgumentException("Desteklenmeyen kanonikleştirme yöntemi: " + url);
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
        /// <summary>
        /// In this stub the configuration file is not read, and nothing in it takes effect; the
        /// ESYA Config loads its settings from that file. Timestamp settings therefore have to be
        /// set through the TimestampConfig property.
        /// </summary>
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
        internal List<Transform> Items { get; } = new List<Transform>();
        public Transforms(Context context) { }
        public void addTransform(Transform transform) => Items.Add(transform);
    }

    public class DigestMethod
    {
        public static readonly DigestMethod SHA_256 = new DigestMethod("http://www.w3.org/2001/04/xmlenc#sha256");
        public string Url { get; }
        private DigestMethod(string url) { Url = url; }
    }

    public class SignatureMethod
    {
        public string Url { get; }
        internal SignatureMethod(string url) { Url = url; }

        /// <summary>"RSA-with-SHA256" gives http://www.w3.org/2001/04/xmldsig-more#rsa-sha256 (and so for ECDSA, SHA-384/512).</summary>
        public static SignatureMethod fromAlgorithmName(string name)
        {
            var parts = (name ?? "").Split(new[] { "-with-" }, StringSplitOptions.None);
            if (parts.Length != 2 || !new[] { "RSA", "ECDSA" }.Contains(parts[0].ToUpperInvariant()) || !new[] { "SHA256", "SHA384", "SHA512" }.Contains(parts[1].ToUpperInvariant()))
                throw new ArgumentException("Desteklenmeyen imza algoritması: " + name);
            return new SignatureMethod("http://www.w3.org/2001/04/xmldsig-more#" + (parts[0] + "-" + parts[1]).ToLowerInvariant());
        }
    }

    /// <summary>
    /// A ds:Signature element with its XAdES QualifyingProperties. A new one is made in the context's
    /// document (the caller puts Element where it belongs); sign() adds the reference to the
    /// SignedProperties, computes every reference digest and signs the canonical SignedInfo.
    /// </summary>
    public class XMLSignature
    {
        private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
        private readonly Context context;

        public XMLSignature(Context context) : this(context, context.Document ?? new XmlDocument()) { }

        private XMLSignature(Context context, XmlDocument document)
        {
            this.context = context;
            var id = Dom.NewId("Signature");
            Element = document.CreateElement("ds", "Signature", Dom.Ds);
            Element.SetAttribute("xmlns:ds", Dom.Ds);
            Element.SetAttribute("Id", id);
            var signedInfo = Dom.Add(Element, Dom.Ds, "SignedInfo");
            Dom.Add(signedInfo, Dom.Ds, "CanonicalizationMethod").SetAttribute("Algorithm", C14nMethod.INCLUSIVE.Url);
            Dom.Add(signedInfo, Dom.Ds, "SignatureMethod");
            Dom.Add(Element, Dom.Ds, "SignatureValue").SetAttribute("Id", id + "-SignatureValue");
            qualifying(true);
            SigningTime = DateTime.Now;
        }

        public XMLSignature(XmlElement element, Context context)
        {
            if (element == null || element.LocalName != "Signature" || element.NamespaceURI != Dom.Ds)
                throw new ESYAException("Geçerli bir ds:Signature elemanı değil.");
            this.context = context;
            Element = element;
        }

        public static XMLSignature parse(StreamingDocument document, Context context) => parse(document.Document, context);

        /// <summary>The first ds:Signature of the document.</summary>
        public static XMLSignature parse(XmlDocument document, Context context) =>
            new XMLSignature(document.GetElementsByTagName("Signature", Dom.Ds).OfType<XmlElement>().FirstOrDefault()
                ?? throw new ESYAException("Belgede imza bulunamadı."), context);

        public XmlElement Element { get; }
        public SignedInfo SignedInfo => new SignedInfo(this, Dom.Child(Element, Dom.Ds, "SignedInfo"));
        public QualifyingProperties QualifyingProperties => new QualifyingProperties(qualifying(true));
        private XmlElement SignatureValue => Dom.Child(Element, Dom.Ds, "SignatureValue");

        public DateTime SigningTime
        {
            get => XmlConvert.ToDateTime(Dom.Child(QualifyingProperties.SignedSignatureProperties.Element, Dom.Xades, "SigningTime").InnerText, XmlDateTimeSerializationMode.Local);
            set
            {
                var properties = QualifyingProperties.SignedSignatureProperties.Element;
                var old = Dom.Child(properties, Dom.Xades, "SigningTime");
                Dom.Add(properties, Dom.Xades, "SigningTime", XmlConvert.ToString(value, XmlDateTimeSerializationMode.Local), properties.FirstChild);
                if (old != null)
                    properties.RemoveChild(old);
            }
        }

        public string Id
        {
            get => Element.GetAttribute("Id");
            set
            {
                Element.SetAttribute("Id", value);
                qualifying(false)?.SetAttribute("Target", "#" + value);
            }
        }

        /// <summary>T when the signature carries a signature timestamp, else BES.</summary>
        public SignatureType SignatureType => Dom.Select(Element, Dom.Usp + "/xades:SignatureTimeStamp").Count > 0 ? SignatureType.T : SignatureType.BES;

        /// <summary>The counter-signatures of this signature and of its counter-signatures.</summary>
        public IEnumerable<XMLSignature> AllCounterSignatures =>
            Dom.Select(Element, Dom.Usp + "/xades:CounterSignature/ds:Signature").Cast<XmlElement>()
                .Select(x => new XMLSignature(x, context)).SelectMany(x => new[] { x }.Concat(x.AllCounterSignatures)).ToList();

        /// <summary>A reference to the document (URI "" is the whole document); mimeType and includeContent are not written.</summary>
        public void addDocument(string uri, string mimeType, Transforms transforms, DigestMethod digestMethod, bool includeContent) =>
            addReference(uri, null, transforms, digestMethod);

        private void addReference(string uri, string type, Transforms transforms, DigestMethod digestMethod)
        {
            var e = Dom.Add(Dom.Child(Element, Dom.Ds, "SignedInfo"), Dom.Ds, "Reference");
            e.SetAttribute("Id", Dom.NewId("Reference"));
            if (type != null)
                e.SetAttribute("Type", type);
            e.SetAttribute("URI", uri);
            Dom.Add(e, Dom.Ds, "DigestMethod").SetAttribute("Algorithm", digestMethod.Url);
            Dom.Add(e, Dom.Ds, "DigestValue");
            new Reference(this, e).setTransforms(transforms);
        }

        /// <summary>Adds the RSA public key as ds:KeyValue.</summary>
        public void addKeyInfo(AsymmetricAlgorithm publicKey)
        {
            var rsa = publicKey as RSA ?? throw new NotSupportedException("Yalnız RSA anahtar değeri eklenebilir.");
            var p = rsa.ExportParameters(false);
            var keyInfo = createOrGetKeyInfo();
            var value = Dom.Add(keyInfo.Element, Dom.Ds, "KeyValue");
            var rsaValue = Dom.Add(value, Dom.Ds, "RSAKeyValue");
            Dom.Add(rsaValue, Dom.Ds, "Modulus", Convert.ToBase64String(p.Modulus));
            Dom.Add(rsaValue, Dom.Ds, "Exponent", Convert.ToBase64String(p.Exponent));
            keyInfo.Elements.Add(new KeyValue(value));
        }

        /// <summary>Adds the certificate as ds:X509Data; the first one also becomes the XAdES signing certificate.</summary>
        public void addKeyInfo(ECertificate certificate)
        {
            var keyInfo = createOrGetKeyInfo();
            var data = Dom.Add(keyInfo.Element, Dom.Ds, "X509Data");
            Dom.Add(data, Dom.Ds, "X509Certificate", Convert.ToBase64String(certificate.getBytes()));
            keyInfo.Elements.Add(new X509Data(data));

            var properties = QualifyingProperties.SignedSignatureProperties.Element;
            if (Dom.Child(properties, Dom.Xades, "SigningCertificate") != null)
                return;
            var time = Dom.Child(properties, Dom.Xades, "SigningTime");
            var cert = Dom.Add(Dom.Add(properties, Dom.Xades, "SigningCertificate", null, time != null ? time.NextSibling : properties.FirstChild), Dom.Xades, "Cert");
            var digest = Dom.Add(cert, Dom.Xades, "CertDigest");
            Dom.Add(digest, Dom.Ds, "DigestMethod").SetAttribute("Algorithm", DigestMethod.SHA_256.Url);
            Dom.Add(digest, Dom.Ds, "DigestValue", Convert.ToBase64String(Dom.Hash(DigestMethod.SHA_256.Url, certificate.getBytes())));
            var issuerSerial = Dom.Add(cert, Dom.Xades, "IssuerSerial");
            Dom.Add(issuerSerial, Dom.Ds, "X509IssuerName", certificate.getIssuer().stringValue());
            Dom.Add(issuerSerial, Dom.Ds, "X509SerialNumber", certificate.getSerialNumber().ToString());
        }

        public KeyInfo createOrGetKeyInfo()
        {
            var e = Dom.Child(Element, Dom.Ds, "KeyInfo");
            if (e == null)
            {
                e = Element.OwnerDocument.CreateElement("ds", "KeyInfo", Dom.Ds);
                Element.InsertAfter(e, SignatureValue);
            }
            return new KeyInfo(e);
        }

        /// <summary>
        /// Signs the canonical SignedInfo through the signer. A signer that gives no value (one that
        /// only takes the bytes to be signed) leaves SignatureValue empty; signing again with the
        /// value made outside gives the same SignedInfo.
        /// </summary>
        public void sign(BaseSigner signer)
        {
            var signedInfo = SignedInfo;
            if (signedInfo.SignatureMethod == null)
                signedInfo.SignatureMethod = SignatureMethod.fromAlgorithmName(signer.getSignatureAlgorithmStr());
            var signedProperties = Dom.Child(qualifying(true), Dom.Xades, "SignedProperties");
            if (!Enumerable.Range(0, signedInfo.ReferenceCount).Any(i => signedInfo.getReference(i).Type == SignedPropertiesType))
                addReference("#" + signedProperties.GetAttribute("Id"), SignedPropertiesType, null, DigestMethod.SHA_256);
            for (int i = 0; i < signedInfo.ReferenceCount; i++)
                signedInfo.getReference(i).generateDigestValue();
            var value = signer.sign(Dom.C14n(signedInfo.Element, signedInfo.CanonicalizationMethod.Url));
            if (value != null)
                SignatureValue.InnerText = Convert.ToBase64String(value);
        }

        /// <summary>T adds xades:SignatureTimeStamp over the canonical SignatureValue, from the context's timestamp settings.</summary>
        public void upgrade(SignatureType type)
        {
            // This stub can only upgrade to T. The ESYA library can also upgrade to the later
            // XAdES forms that add validation data and archive timestamps.
            if (type != SignatureType.T)
                throw new ESYAException(type + " türüne yükseltme desteklenmiyor.");
            var settings = context?.Config?.TimestampConfig?.Settings ?? throw new ESYAException("Zaman damgası ayarları verilmedi.");
            var client = new TSClient();
            client.setDefaultSettings(settings);
            var token = client.timestamp(settings.getDigestAlg().digest(Dom.C14n(SignatureValue, C14nMethod.INCLUSIVE.Url))).getContentInfo().getEncoded();
            var timestamp = Dom.Add(unsignedSignatureProperties(), Dom.Xades, "SignatureTimeStamp");
            timestamp.SetAttribute("Id", Dom.NewId("SignatureTimeStamp"));
            Dom.Add(timestamp, Dom.Ds, "CanonicalizationMethod").SetAttribute("Algorithm", C14nMethod.INCLUSIVE.Url);
            Dom.Add(timestamp, Dom.Xades, "EncapsulatedTimeStamp", Convert.ToBase64String(token));
        }

        /// <summary>A new signature in xades:CounterSignature whose reference covers this signature's SignatureValue.</summary>
        public XMLSignature createCounterSignature()
        {
            var counter = new XMLSignature(context, Element.OwnerDocument);
            Dom.Add(unsignedSignatureProperties(), Dom.Xades, "CounterSignature").AppendChild(counter.Element);
            if (!SignatureValue.HasAttribute("Id"))
                SignatureValue.SetAttribute("Id", Dom.NewId("SignatureValue"));
            counter.addReference("#" + SignatureValue.GetAttribute("Id"), "http://uri.etsi.org/01903#CountersignedSignature", null, DigestMethod.SHA_256);
            return counter;
        }

        private XmlElement qualifying(bool create)
        {
            var e = Dom.Select(Element, "ds:Object/xades:QualifyingProperties").OfType<XmlElement>().FirstOrDefault();
            if (e != null || !create)
                return e;
            e = Dom.Add(Dom.Add(Element, Dom.Ds, "Object"), Dom.Xades, "QualifyingProperties");
            e.SetAttribute("xmlns:xades", Dom.Xades);
            e.SetAttribute("Target", "#" + Id);
            var signedProperties = Dom.Add(e, Dom.Xades, "SignedProperties");
            signedProperties.SetAttribute("Id", Dom.NewId("SignedProperties"));
            Dom.Add(signedProperties, Dom.Xades, "SignedSignatureProperties");
            return e;
        }

        private XmlElement unsignedSignatureProperties()
        {
            var q = qualifying(true);
            var unsigned = Dom.Child(q, Dom.Xades, "UnsignedProperties") ?? Dom.Add(q, Dom.Xades, "UnsignedProperties");
            return Dom.Child(unsigned, Dom.Xades, "UnsignedSignatureProperties") ?? Dom.Add(unsigned, Dom.Xades, "UnsignedSignatureProperties");
        }

        /// <summary>The element with the Id in the tree the signature belongs to.</summary>
        internal XmlElement Find(string id)
        {
            XmlNode top = Element;
            while (top.ParentNode is XmlElement parent)
                top = parent;
            return top.SelectSingleNode($"descendant-or-self::*[@Id='{id}' or @id='{id}' or @ID='{id}']") as XmlElement;
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.config
{
    public class TimestampConfig
    {
        internal TSSettings Settings { get; }

        public TimestampConfig(string host, string user, string password, DigestAlg digestAlg)
        {
            int.TryParse(user, out var customerId);
            Settings = new TSSettings(host, customerId, password, digestAlg);
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.document
{
    /// <summary>An XML document read from a stream; Bytes gives it as the signatures' changes leave it.</summary>
    public class StreamingDocument
    {
        internal XmlDocument Document { get; } = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };

        public StreamingDocument(Stream stream, string baseUri, string mimeType, string encoding)
        {
            Document.Load(stream);
        }

        public byte[] Bytes
        {
            get
            {
                using (var ms = new MemoryStream())
                {
                    Document.Save(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model
{
    public class SignedInfo
    {
        private readonly XMLSignature signature;
        internal SignedInfo(XMLSignature signature, XmlElement element) { this.signature = signature; Element = element; }
        internal XmlElement Element { get; }
        private XmlElement method(string name) => Dom.Child(Element, Dom.Ds, name);
        private List<XmlElement> references => Element.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == "Reference" && x.NamespaceURI == Dom.Ds).ToList();

        public C14nMethod CanonicalizationMethod
        {
            get => C14nMethod.resolve(method("CanonicalizationMethod").GetAttribute("Algorithm"));
            set => method("CanonicalizationMethod").SetAttribute("Algorithm", value.Url);
        }

        public SignatureMethod SignatureMethod
        {
            get { var url = method("SignatureMethod").GetAttribute("Algorithm"); return url == "" ? null : new SignatureMethod(url); }
            set => method("SignatureMethod").SetAttribute("Algorithm", value.Url);
        }

        public int ReferenceCount => references.Count;
        public Reference getReference(int index) => new Reference(signature, references[index]);
    }

    public class Reference
    {
        private readonly XMLSignature signature;
        private readonly XmlElement element;
        internal Reference(XMLSignature signature, XmlElement element) { this.signature = signature; this.element = element; }

        public string Type => element.GetAttribute("Type");

        public byte[] DigestValue
        {
            get { var text = Dom.Child(element, Dom.Ds, "DigestValue").InnerText; return text == "" ? null : Convert.FromBase64String(text); }
        }

        /// <summary>
        /// URI "" digests the whole document, without this signature when the enveloped transform is
        /// given; "#id" digests the element with that Id (the enveloped transform leaves an element
        /// outside the signature as it is). Both are canonicalized with inclusive C14N.
        /// </summary>
        public void generateDigestValue()
        {
            var uri = element.GetAttribute("URI");
            byte[] data;
            if (uri == "")
            {
                var document = signature.Element.OwnerDocument;
                var copy = new XmlDocument { PreserveWhitespace = true };
                copy.LoadXml(document.OuterXml);
                var index = document.GetElementsByTagName("Signature", Dom.Ds).Cast<XmlNode>().ToList().IndexOf(signature.Element);
                // Of the transforms listed on the reference, only the enveloped one has any effect
                // here; XML-DSig applies each listed transform in order.
                if (index >= 0 && Dom.Select(element, "ds:Transforms/ds:Transform").Cast<XmlElement>().Any(x => x.GetAttribute("Algorithm") == TransformType.ENVELOPED.Url))
                {
                    var own = copy.GetElementsByTagName("Signature", Dom.Ds)[index];
                    own.ParentNode.RemoveChild(own);
                }
                data = Dom.C14n(copy, C14nMethod.INCLUSIVE.Url);
            }
            else
            {
                // In this stub, any URI other than "" or "#id", such as a detached file, throws,
                // and the context's base URI is never used; the ESYA library can also sign
                // detached documents.
                var target = uri.StartsWith("#") ? signature.Find(uri.Substring(1)) : null;
                data = Dom.C14n(target ?? throw new ESYAException("Referans bulunamadı: " + uri), C14nMethod.INCLUSIVE.Url);
            }
            var digest = Dom.Hash(Dom.Child(element, Dom.Ds, "DigestMethod").GetAttribute("Algorithm"), data);
            Dom.Child(element, Dom.Ds, "DigestValue").InnerText = Convert.ToBase64String(digest);
        }

        public void setTransforms(Transforms transforms)
        {
            var old = Dom.Child(element, Dom.Ds, "Transforms");
            if (old != null)
                element.RemoveChild(old);
            if (transforms == null || transforms.Items.Count == 0)
                return;
            var e = Dom.Add(element, Dom.Ds, "Transforms", null, element.FirstChild);
            foreach (var transform in transforms.Items)
                Dom.Add(e, Dom.Ds, "Transform").SetAttribute("Algorithm", transform.Url);
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo
{
    public abstract class KeyInfoElement
    {
        internal KeyInfoElement(XmlElement element) { Element = element; }
        internal XmlElement Element { get; }
    }

    /// <summary>A ds:KeyValue.</summary>
    internal class KeyValue : KeyInfoElement
    {
        internal KeyValue(XmlElement element) : base(element) { }
    }

    public class KeyInfo
    {
        internal KeyInfo(XmlElement element)
        {
            Element = element;
            Elements = element.ChildNodes.OfType<XmlElement>()
                .Select(x => x.LocalName == "X509Data" ? new X509Data(x) : (KeyInfoElement)new KeyValue(x)).ToList();
        }

        internal XmlElement Element { get; }
        internal List<KeyInfoElement> Elements { get; }
        public int ElementCount => Elements.Count;
        public KeyInfoElement get(int index) => Elements[index];
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509
{
    public class X509SubjectName
    {
        internal string Name { get; }
        public X509SubjectName(Context context, string subjectName) { Name = subjectName; }
    }

    public class X509Data : KeyInfoElement
    {
        internal X509Data(XmlElement element) : base(element) { }
        public void add(X509SubjectName subjectName) => Dom.Add(Element, Dom.Ds, "X509SubjectName", subjectName.Name);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades
{
    public class ClaimedRole
    {
        internal string Role { get; }
        public ClaimedRole(Context context, string role) { Role = role; }
    }

    public class SignerRole
    {
        internal ClaimedRole[] ClaimedRoles { get; }
        public SignerRole(Context context, ClaimedRole claimedRole) { ClaimedRoles = new[] { claimedRole }; }
    }

    public class SignedSignatureProperties
    {
        internal SignedSignatureProperties(XmlElement element) { Element = element; }
        internal XmlElement Element { get; }

        /// <summary>Written as xades:SignerRole/xades:ClaimedRoles/xades:ClaimedRole, last of the properties.</summary>
        public SignerRole SignerRole
        {
            set
            {
                var old = Dom.Child(Element, Dom.Xades, "SignerRole");
                if (old != null)
                    Element.RemoveChild(old);
                var roles = Dom.Add(Dom.Add(Element, Dom.Xades, "SignerRole"), Dom.Xades, "ClaimedRoles");
                foreach (var role in value.ClaimedRoles)
                    Dom.Add(roles, Dom.Xades, "ClaimedRole", role.Role);
            }
        }
    }

    public class QualifyingProperties
    {
        private readonly XmlElement element;
        internal QualifyingProperties(XmlElement element) { this.element = element; }

        public SignedSignatureProperties SignedSignatureProperties =>
            new SignedSignatureProperties(Dom.Select(element, "xades:SignedProperties/xades:SignedSignatureProperties").OfType<XmlElement>().First());
    }
}
