/*
 * Creates, countersigns and timestamp-upgrades XAdES enveloped XML signatures with a smart-card
 * key reached through a PKCS#11 terminal, using the library's XMLSignature model. Each Stream
 * overload loads the input into an XmlDocument, hands it to the XmlDocument overload of the same
 * name, and returns the result saved into a rewound MemoryStream. Every card-based signing path
 * builds a Context with createContext and calls Prepeare to log the card in before asking it for a
 * signer. CalculateDigest and AttachSignature split signing into two calls that must share one
 * Context and one XMLSignature. Upgrade and UpgradeGuarantee parse an existing signature, upgrade
 * it to type T, and copy the upgraded signature's inner XML into a reloaded copy of the document.
 */
using TalleZo.Requirements;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.config;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.document;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509;
using tr.gov.tubitak.uekae.esya.api.xmlsignature.model.xades;

namespace TalleZo
{
    public class XmlSigner
    {
        //UBL imzalarken DefaultCanonicalizationForGuarantee kullanılmalı
        public C14nMethod DefaultCanonicalizationForGuarantee
        {
            get
            {
                // SignGuarantee falls back to this value when its canonicalizationMethod argument
                // is null. Sign, SignSerial and CalculateDigest set EXCLUSIVE_WITH_COMMENTS
                // instead.
                return C14nMethod.INCLUSIVE;
            }
        }

        /// <summary>
        /// Builds a new Context for each call, so no signing state is shared between operations.
        /// Callers that may upgrade to type T pass their tsConfig here, while SignGuarantee and
        /// SignSerialGuarantee pass none.
        /// </summary>
        public static Context createContext(TimestampConfig tsConfig = null)
        {
            // AppSettings.WorkingDirectory must be a string that Uri accepts as absolute, such as
            // a full local path. A relative path makes this constructor throw UriFormatException.
            Uri baseUri = new Uri(AppSettings.WorkingDirectory);

            // The Context receives the absolute URI string of the working directory, for example a
            // file: URI when the setting is a local path.
            Context context = new Context(new Uri(baseUri.AbsoluteUri));
            // The configuration is read again from the signature config file on every call. The
            // assignment below then replaces its timestamp setting, even when tsConfig is null.
            Config cfg = new Config(new XmlSignatureConfigFile().FileFullName);
            cfg.TimestampConfig = tsConfig;
            context.Config = cfg;

            return context;
        }

        /// <summary>
        /// Finds the terminal by index and the signing certificate by serial, then resets the card
        /// to a fresh session on that certificate's slot, logged in with password. A missing
        /// terminal or certificate throws before the card is touched. The out values can be used
        /// only when the method returns normally.
        /// </summary>
        internal static void Prepeare(long terminalIndex, string certificateSerial, string password, out Terminal terminal, out Certificate certificate)
        {
            terminal = Terminal.GetTerminalByIndex(terminalIndex, false);
            if (terminal == null)
            {
                throw new TerminalNotFoundException(string.Format("{0} index değerinde terminal bulunamadı.", terminalIndex));
            }

            certificate = terminal.GetSignatureCertificate(certificateSerial);
            if (certificate == null)
            {
                throw new CertificateNotFoundException("Sertifika bulunamadı.");
            }

            // Failures from logout and closeSession are ignored, so the reset also works on a card
            // with no logged-in user or no open session. Logout comes before closing the old
            // session, and both come before opening the new one.
            try
            {
                terminal.SmartCard.logout();
            }
            catch (Exception)
            { }

            try
            {
                terminal.SmartCard.closeSession();
            }
            catch (Exception)
            { }

            // The session is opened on the slot stored with the certificate, and it must be open
            // before login can succeed.
            terminal.SmartCard.openSession(certificate.SlotId.Value);
            try
            {
                terminal.SmartCard.login(password);
            }
            catch (Exception ex)
            {
                // When login fails, the session that was just opened is closed so the card is not
                // left with it. The original message is copied into SmartCardLoginException, but
                // the original exception is not attached as its inner exception.
                terminal.SmartCard.closeSession();
                throw new SmartCardLoginException("SmartCard oturum açma başarısız! " + ex?.Message);
            }
        }

        /// <summary>
        /// Requires a document that has an earsiv:baslik element with a direct ds:Signature child.
        /// The indexer on an empty node list returns null, so the lookup below throws a
        /// NullReferenceException when that element is missing. The output stream is written but
        /// not closed.
        /// </summary>
        public void Upgrade(Stream document, FileStream outputStream, bool preserveWhitespace, TimestampConfig tsConfig)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            Context context = createContext(tsConfig);

            //File Stream oluşturma
            StreamingDocument streamingDocument = new StreamingDocument(document, null, "text/xml", "UTF8");

            // The signature is parsed from the streaming document and upgraded there. The
            // streaming document's bytes are then reloaded below into an XmlDocument for writing
            // the output.
            XMLSignature signature = XMLSignature.parse(streamingDocument, context);

            signature.upgrade(SignatureType.T);

            MemoryStream stm = new MemoryStream(streamingDocument.Bytes);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            doc.PreserveWhitespace = preserveWhitespace;
            // A null XmlResolver stops XmlDocument.Load from resolving external DTDs or entities
            // while the document is read.
            doc.XmlResolver = null;

            doc.Load(stm);

            // Only the direct children of the first earsiv:baslik element are searched. The name
            // is compared with its prefix, so a signature written as, for example, dsig:Signature
            // is not matched, and the document is then saved unchanged.
            foreach (object child in doc.GetElementsByTagName("earsiv:baslik")[0].ChildNodes)
            {
                System.Xml.XmlNode xmlNode = child as System.Xml.XmlNode;
                if (xmlNode.Name == "ds:Signature")
                {
                    // Replacing InnerXml keeps the existing ds:Signature element and its
                    // attributes and puts the upgraded child content inside it.
                    xmlNode.InnerXml = signature.Element.InnerXml;
                    break;
                }
            }

            doc.Save(outputStream);
        }

        /// <summary>
        /// Loads the stream, signs through the XmlDocument overload, and returns the signed XML in
        /// a MemoryStream positioned at 0. The input stream is disposed right after loading, so the
        /// caller cannot reuse it.
        /// </summary>
        public MemoryStream Sign(Stream document, long terminalIndex, string certificateSerialNumber, string password, bool preserveWhitespace, string signatureReferenceTag = "oa:Signature", bool upgrade = false, TimestampConfig tsConfig = null)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            doc.PreserveWhitespace = preserveWhitespace;

            System.Xml.XmlReader xr = System.Xml.XmlReader.Create(document);

            doc.Load(xr);
            document.Dispose();
            document.Close();
            System.Xml.XmlDocument result = null;
            try
            {
                result = this.Sign(doc, terminalIndex, certificateSerialNumber, password, signatureReferenceTag, upgrade, tsConfig);
            }
            catch (Exception inner)
            {
                // The type name of the exception nested exactly two levels deep is checked. Only
                // an OutOfMemoryException found there is turned into a new OutOfMemoryException
                // with a Turkish message. Every other exception is thrown again as the same
                // object.
                if (inner.InnerException?.InnerException?.GetType().Name == "OutOfMemoryException")
                    throw new OutOfMemoryException("Yetersiz bellek. Cannonical çevrimi gerçekleştirilemedi.");
                else
                    throw inner;
            }
            MemoryStream mstm = new MemoryStream();

            result.Save(mstm);

            result = null;
            // The stream is rewound so the caller can read the signed XML from the start without
            // seeking.
            mstm.Seek(0, SeekOrigin.Begin);

            return mstm;
        }

        /// <summary>
        /// Builds an enveloped XAdES signature over the whole document and appends it as the last
        /// child of the single signatureReferenceTag element. The caller's document is changed in
        /// place, and this same instance is returned. The XAdES licence module is checked before
        /// any work is done.
        /// </summary>
        public System.Xml.XmlDocument Sign(System.Xml.XmlDocument document, long terminalIndex, string certificateSerialNumber, string password, string signatureReferenceTag = "oa:Signature", bool upgrade = false, TimestampConfig tsConfig = null)
        {
            Licence.CheckLicence(Licence.LicenceModules.XAdES);

            Context context = createContext(tsConfig);
            context.Document = document;

            System.Xml.XmlNodeList referenceSignatures = document.GetElementsByTagName(signatureReferenceTag);
            // Exactly one matching element is required. Zero matches or several matches both throw
            // InvalidDataException, so where the signature goes is never ambiguous.
            if (referenceSignatures == null || referenceSignatures.Count != 1)
            {
                throw new System.IO.InvalidDataException("İmzalanacak XML içerisinde bir tane " + signatureReferenceTag + " nodu olmalıdır.");
            }

            System.Xml.XmlNode refNode = referenceSignatures.Item(0);

            XMLSignature signature = new XMLSignature(context);
            signature.SigningTime = DateTime.Now;

            // The Signature element is placed into the document before the reference is added and
            // before signing. The empty URI covers the whole document, and the enveloped transform
            // removes this Signature element from the data that is digested.
            refNode.AppendChild(signature.Element);

            Transforms transforms = new Transforms(context);
            transforms.addTransform(new Transform(context, TransformType.ENVELOPED.Url));
            signature.addDocument("", "text/xml", transforms, DigestMethod.SHA_256, false);

            Terminal terminal = null;
            Certificate certificate = null;
            // The card login happens only after the signature element has been appended. If the
            // PIN is wrong, the caller's document already contains the unsigned Signature element
            // when the exception is thrown.
            Prepeare(terminalIndex, certificateSerialNumber, password, out terminal, out certificate);

            var x509cert = certificate.SignatureCertificate.asX509Certificate2();

            try
            {
                // Any exception from adding the raw public key as key info is ignored. The
                // certificate is added as key info on the next line in either case.
                signature.addKeyInfo(x509cert.PublicKey.Key);
            }
            catch(Exception ex)
            {

            }

            signature.addKeyInfo(certificate.SignatureCertificate);

            KeyInfo ki = signature.createOrGetKeyInfo();

            // If neither call produced a KeyInfo element, the certificate is added once more.
            if (ki.ElementCount == 0)
            {
                signature.addKeyInfo(certificate.SignatureCertificate);
            }

            // The check GetType().IsAssignableFrom(typeof(X509Data)) holds when the element's
            // runtime type is X509Data or a base type of it. The subject name is added only to the
            // first such element, and the loop then stops.
            for (int i = 0; i < ki.ElementCount; i++)
            {
                KeyInfoElement element = ki.get(i);

                if (element.GetType().IsAssignableFrom(typeof(X509Data)))
                {
                    X509Data data = (X509Data)element;
                    tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName x509SubjectName = new tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName(context, certificate.SignatureCertificate.getSubject().stringValue());
                    data.add(x509SubjectName);
                    break;
                }
            }
            // Exclusive canonicalization with comments is chosen for SignedInfo. It is set after
            // key info is built and before sign is called.
            signature.SignedInfo.CanonicalizationMethod = C14nMethod.EXCLUSIVE_WITH_COMMENTS;
            // The claimed role "Tedarikçi" goes into the signed signature properties, so the
            // signature also covers it.
            signature.QualifyingProperties.SignedSignatureProperties.SignerRole = new SignerRole(context, new ClaimedRole(context, "Tedarikçi"));

            // The signer comes from the session that Prepeare logged in. The algorithm is found
            // from the certificate together with SHA-256.
            BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256));

            signature.sign(signer);

            // With upgrade set, the signature is raised to type T using the tsConfig that was
            // passed to createContext.
            if (upgrade)
                signature.upgrade(SignatureType.T);

            return document;
        }

        /// <summary>
        /// This is the first half of a two-step signing flow. It builds the same structure as Sign
        /// on context.Document, which must already be set, but signs with a DigestCalculator
        /// instead of the card and returns that digest. The caller keeps context and the out
        /// signature and later passes both to AttachSignature. No licence check or Context creation
        /// happens here.
        /// </summary>
        public byte[] CalculateDigest(Context context, ECertificate cert, out XMLSignature signature, string signatureReferenceTag = "oa:Signature")
        {
            System.Xml.XmlNodeList referenceSignatures = context.Document.GetElementsByTagName(signatureReferenceTag);
            if (referenceSignatures == null || referenceSignatures.Count != 1)
            {
                throw new System.IO.InvalidDataException("İmzalanacak XML içerisinde bir tane " + signatureReferenceTag + " nodu olmalıdır.");
            }

            System.Xml.XmlNode refNode = referenceSignatures.Item(0);

            signature = new XMLSignature(context);
            signature.SigningTime = DateTime.Now;

            refNode.AppendChild(signature.Element);

            Transforms transforms = new Transforms(context);
            transforms.addTransform(new Transform(context, TransformType.ENVELOPED.Url));
            signature.addDocument("", "text/xml", transforms, DigestMethod.SHA_256, false);

            // The certificate is wrapped with slot id 0 because no card is involved. Only its
            // SignatureCertificate is used below.
            Certificate certificate = new Certificate(cert, 0L);

            var x509cert = certificate.SignatureCertificate.asX509Certificate2();

            try
            {
                signature.addKeyInfo(x509cert.PublicKey.Key);
            }
            catch (Exception ex)
            {

            }

            signature.addKeyInfo(certificate.SignatureCertificate);

            KeyInfo ki = signature.createOrGetKeyInfo();

            if (ki.ElementCount == 0)
            {
                signature.addKeyInfo(certificate.SignatureCertificate);
            }

            for (int i = 0; i < ki.ElementCount; i++)
            {
                KeyInfoElement element = ki.get(i);

                if (element.GetType().IsAssignableFrom(typeof(X509Data)))
                {
                    X509Data data = (X509Data)element;
                    tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName x509SubjectName = new tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName(context, certificate.SignatureCertificate.getSubject().stringValue());
                    data.add(x509SubjectName);
                    break;
                }
            }
            signature.SignedInfo.CanonicalizationMethod = C14nMethod.EXCLUSIVE_WITH_COMMENTS;
            signature.QualifyingProperties.SignedSignatureProperties.SignerRole = new SignerRole(context, new ClaimedRole(context, "Tedarikçi"));

            DigestCalculator signer = new DigestCalculator();

            // Signing with the DigestCalculator fills SignedInfo and the signed properties and
            // captures the digest that the real signer will have to sign.
            signature.sign(signer);

            return signer.Digest;
        }

        /// <summary>
        /// Completes the CalculateDigest flow by signing the same XMLSignature again, this time
        /// with a ClientSignAppend that holds the signature value produced elsewhere. It returns
        /// context.Document, which already contains the signature element that CalculateDigest
        /// appended.
        /// </summary>
        public System.Xml.XmlDocument AttachSignature(Context context, byte[] signData, XMLSignature signature, string signatureReferenceTag = "oa:Signature")
        {
            ClientSignAppend CSA = new ClientSignAppend(signData);

            signature.sign(CSA);

            return context.Document;
        }

        /// <summary>
        /// Loads the stream and countersigns it through the XmlDocument overload. Unlike Sign, it
        /// leaves the input stream open and does not translate out-of-memory errors.
        /// </summary>
        public MemoryStream SignSerial(Stream document, long terminalIndex, string certificateSerialNumber, string password, bool preserveWhitespaces, string signatureReferenceTag = "oa:Signature", bool upgrade = false, TimestampConfig tsConfig = null)
        {

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            doc.PreserveWhitespace = preserveWhitespaces;

            System.Xml.XmlReader xr = System.Xml.XmlReader.Create(document);

            doc.Load(xr);
            

            System.Xml.XmlDocument result = this.SignSerial(doc, terminalIndex, certificateSerialNumber, password, signatureReferenceTag, upgrade, tsConfig);

            MemoryStream mstm = new MemoryStream();

            // The result is written through a StreamWriter using Encoding.UTF8, so the output
            // starts with a UTF-8 byte order mark. The writer is flushed but not disposed, because
            // disposing it would also close mstm before it is returned.
            System.IO.StreamWriter static_document = new StreamWriter(mstm, System.Text.Encoding.UTF8);

            result.Save(static_document);

            static_document.Flush();
            mstm.Seek(0, SeekOrigin.Begin);

            return mstm;
        }

        /// <summary>
        /// Adds a countersignature to an existing signature found through signatureReferenceTag.
        /// The card session is opened before any parsing, so a wrong PIN fails before the document
        /// is touched. If upgrade is true, the countersignature is also timestamped to type T
        /// using tsConfig.
        /// </summary>
        public System.Xml.XmlDocument SignSerial(System.Xml.XmlDocument document, long terminalIndex, string certificateSerial, string password, string signatureReferenceTag = "oa:Signature", bool upgrade = false, TimestampConfig tsConfig = null)
        {
            Licence.CheckLicence(Licence.LicenceModules.XAdES);

            Terminal terminal = null;
            Certificate certificate = null;

            Prepeare(terminalIndex, certificateSerial, password, out terminal, out certificate);


            Context context = createContext(tsConfig);

            System.Xml.XmlNodeList signatureNodes = document.GetElementsByTagName(signatureReferenceTag);
            if (signatureNodes == null || signatureNodes.Count != 1)
            {
                throw new System.IO.InvalidDataException("İmzalanacak XML içerisinde bir tane os:Signature nodu olmalıdır.");
            }

            System.Xml.XmlNode signatureNode = signatureNodes.Item(0);

            System.Xml.XmlElement signatureElement = null;
            // The matched node is used directly when it is itself an XML-DSig Signature element,
            // judged by local name and namespace. Otherwise its last child is taken, which is
            // where Sign appends the signature. If that last child is not an element, such as kept
            // trailing whitespace, the cast throws.
            if (signatureNode.LocalName == "Signature" && signatureNode.NamespaceURI == "http://www.w3.org/2000/09/xmldsig#")
            {
                signatureElement = (System.Xml.XmlElement)signatureNode;
            }
            else
            {
                signatureElement = (System.Xml.XmlElement)signatureNode.LastChild;
            }

            XMLSignature signature = new XMLSignature(signatureElement, context);


            XMLSignature counterSign = signature.createCounterSignature();
            counterSign.SignedInfo.SignatureMethod = SignatureMethod.fromAlgorithmName(SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256));
            counterSign.SigningTime = DateTime.Now;

            Transforms transforms = new Transforms(context);
            transforms.addTransform(new Transform(context, TransformType.ENVELOPED.Url));
            // Finds the first reference typed as CountersignedSignature and gives it the enveloped
            // transform. A missing digest is computed first, and the digest is always computed
            // again after the transform is set, so the stored value matches the new transform.
            for (int i = 0; i < counterSign.SignedInfo.ReferenceCount; i++)
            {
                Reference reference = counterSign.SignedInfo.getReference(i);
                if (reference.Type == "http://uri.etsi.org/01903#CountersignedSignature")
                {
                    if (reference.DigestValue == null)
                    {
                        reference.generateDigestValue();
                    }
                    reference.setTransforms(transforms);

                    reference.generateDigestValue();
                    break;
                }
            }

            var x509cert = certificate.SignatureCertificate.asX509Certificate2();

            try
            {
                // As in Sign, failures to add the raw public key are ignored, and the certificate
                // is then added as key info.
                counterSign.addKeyInfo(x509cert.PublicKey.Key);
            }
            catch (Exception ex)
            {

            }

            counterSign.addKeyInfo(certificate.SignatureCertificate);

            KeyInfo ki = counterSign.createOrGetKeyInfo();

            if (ki.ElementCount == 0)
            {
                counterSign.addKeyInfo(certificate.SignatureCertificate);
            }

            for (int i = 0; i < ki.ElementCount; i++)
            {
                KeyInfoElement element = ki.get(i);

                // Adds the subject name to the first element whose type passes the same
                // IsAssignableFrom test used in Sign.
                if (element.GetType().IsAssignableFrom(typeof(X509Data)))
                {
                    X509Data data = (X509Data)element;
                    tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName x509SubjectName = new tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName(context, certificate.SignatureCertificate.getSubject().stringValue());
                    data.add(x509SubjectName);
                    break;
                }
            }

            counterSign.SignedInfo.CanonicalizationMethod = C14nMethod.EXCLUSIVE_WITH_COMMENTS;
            SignerRole role = new SignerRole(context, new ClaimedRole(context, "Tedarikçi"));
            counterSign.QualifyingProperties.SignedSignatureProperties.SignerRole = role;

            BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256));
            // The counter-signature is signed with the card session and certificate that Prepeare
            // prepared at the start of this method.
            counterSign.sign(signer);
            if (upgrade)
                counterSign.upgrade(SignatureType.T);

            // Returns the owner document of the parsed signature element. Since that element was
            // taken from the input document, this is the caller's document, now holding the
            // counter-signature.
            return signature.Element.OwnerDocument;
        }

        /// <summary>
        /// Maps an ESignatureTypes value to the library ESignatureType whose name() equals the enum
        /// member's name, compared case-sensitively. When no name matches, a plain Exception is
        /// thrown.
        /// </summary>
        protected static ESignatureType GetESignatureTypeObject(ESignatureTypes esignType)
        {
            string signatureTypeName = esignType.ToString();
            ESignatureType signatureType = ESignatureType.values().Where(x => x.name() == signatureTypeName).FirstOrDefault();
            if (signatureType == null)
            {
                throw new Exception("´" + signatureTypeName + "` tipinde ESignatureType bulunamadı!");
            }
            return signatureType;
        }

        /// <summary>
        /// Loads the stream, signs it through the UBL overload, and returns the result rewound. The
        /// input stream is closed after loading and again in finally, so it is closed on every
        /// path, including a failed load.
        /// </summary>
        public MemoryStream SignGuarantee(Stream document, long terminalIndex, string certificateSerialNumber, string password, bool preserveWhitespace = true, C14nMethod canonicalizationMethod = null)
        {
            System.Xml.XmlReader xr = null;

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                doc.PreserveWhitespace = preserveWhitespace;

                xr = System.Xml.XmlReader.Create(document);

                doc.Load(xr);
                document.Close();
                System.Xml.XmlDocument result = this.SignGuarantee(doc, terminalIndex, certificateSerialNumber, password, preserveWhitespace, canonicalizationMethod);
                MemoryStream mstm = new MemoryStream();

                result.Save(mstm);
                mstm.Seek(0, SeekOrigin.Begin);
                return mstm;
            }
            catch (Exception ex)
            {
                // As in Sign, only an OutOfMemoryException nested two levels deep becomes the
                // Turkish-message OutOfMemoryException. Any other exception is thrown again.
                if (ex.InnerException?.InnerException?.GetType().Name == "OutOfMemoryException")
                    throw new OutOfMemoryException("Yetersiz bellek. Cannonical çevrimi gerçekleştirilemedi.");
                else
                    throw ex;
            }
            finally
            {
                if (xr != null)
                {
                    xr.Close();
                }

                if (document != null)
                {
                    document.Close();
                }
            }
        }

        /// <summary>
        /// Signs a UBL document without checking the licence. The document must contain a cbc URI
        /// element and an ext ExtensionContent element. The first of each is used, and if either is
        /// missing, Item(0) returns null and the call throws.
        /// </summary>
        public System.Xml.XmlDocument SignGuarantee(System.Xml.XmlDocument document, long terminalIndex, string certificateSerialNumber, string password, bool preserveWhitespace = true, C14nMethod canonicalizationMethod = null)
        {
            Context context = createContext();

            // The document is already loaded at this point, so this setting changes only how
            // whitespace is written when the document is saved later.
            document.PreserveWhitespace = preserveWhitespace;
            context.Document = document;

            XMLSignature signature = new XMLSignature(context);

            // The signature Id is the text of the first cbc URI element with its first character
            // removed. For example, "#Signature_1" becomes "Signature_1", so the Id matches the
            // value the URI points to.
            string signReferenceId = (document.GetElementsByTagName("URI", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2")).Item(0).InnerText.Substring(1);

            signature.Id = signReferenceId;
            signature.SigningTime = DateTime.Now;

            // The signature is appended to the first ExtensionContent element before the reference
            // is added and before signing.
            document.GetElementsByTagName("ExtensionContent", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2").Item(0).AppendChild(signature.Element);

            Transforms transforms = new Transforms(context);
            transforms.addTransform(new Transform(context, TransformType.ENVELOPED.Url));
            signature.addDocument("", "text/xml", transforms, DigestMethod.SHA_256, false);

            Terminal terminal = null;
            Certificate certificate = null;
            Prepeare(terminalIndex, certificateSerialNumber, password, out terminal, out certificate);

            var x509cert = certificate.SignatureCertificate.asX509Certificate2();

            try
            {
                signature.addKeyInfo(x509cert.PublicKey.Key);
            }
            catch (Exception ex)
            {

            }

            signature.addKeyInfo(certificate.SignatureCertificate);

            KeyInfo ki = signature.createOrGetKeyInfo();
            // The element count is read once and refreshed only after the fallback add. The loop
            // visits only the elements counted at that point.
            int keyInfoElementCount = ki.ElementCount;

            if (keyInfoElementCount == 0)
            {
                signature.addKeyInfo(certificate.SignatureCertificate);

                keyInfoElementCount = ki.ElementCount;
            }

            for (int i = 0; i < keyInfoElementCount; i++)
            {
                KeyInfoElement element = ki.get(i);

                if (element.GetType().IsAssignableFrom(typeof(X509Data)))
                {
                    X509Data data = (X509Data)element;
                    tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName x509SubjectName = new tr.gov.tubitak.uekae.esya.api.xmlsignature.model.keyinfo.x509.X509SubjectName(context, certificate.SignatureCertificate.getSubject().stringValue());
                    data.add(x509SubjectName);
                    break;
                }
            }

            // A null canonicalizationMethod falls back to INCLUSIVE canonicalization.
            signature.SignedInfo.CanonicalizationMethod = canonicalizationMethod ?? DefaultCanonicalizationForGuarantee;

            signature.QualifyingProperties.SignedSignatureProperties.SignerRole = new SignerRole(context, new ClaimedRole(context, "Tedarikçi"));

            BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256));
            signature.sign(signer);

            return document;
        }
        /// <summary>
        /// Works like the SignGuarantee stream overload but writes the result as UTF-8 with a byte
        /// order mark. Exceptions are thrown again without translation, and the input stream is
        /// closed in finally on every path.
        /// </summary>
        public MemoryStream SignSerialGuarantee(Stream document, long terminalIndex, string certificateSerialNumber, string password, bool preserveWhitespaces, C14nMethod canonicalizationMethod = null)
        {

            System.Xml.XmlReader xr = null;

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                doc.PreserveWhitespace = preserveWhitespaces;

                xr = System.Xml.XmlReader.Create(document);

                doc.Load(xr);
                document.Close();

                System.Xml.XmlDocument result = this.SignSerialGuarantee(doc, terminalIndex, certificateSerialNumber, password, preserveWhitespaces, canonicalizationMethod);

                MemoryStream mstm = new MemoryStream();

                System.IO.StreamWriter static_document = new StreamWriter(mstm, System.Text.Encoding.UTF8);

                result.Save(static_document);

                
                static_document.Flush();
                mstm.Seek(0, SeekOrigin.Begin);

                return mstm;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (xr != null)
                {
                    xr.Close();
                }

                if (document != null)
                {
                    document.Close();
                }
            }
        }
        /// <summary>
        /// Logs in first, then countersigns the signature that XMLSignature.parse finds in the
        /// document. The counter-signature gets only the certificate as key info. The
        /// canonicalization method is changed only when one is passed. No signer role, signing time
        /// or licence check is set here.
        /// </summary>
        public System.Xml.XmlDocument SignSerialGuarantee(System.Xml.XmlDocument document, long terminalIndex, string certificateSerialNumber, string password, bool preserveWhitespaces, C14nMethod canonicalizationMethod = null)
        {
            Terminal terminal = null;
            Certificate certificate = null;
            Prepeare(terminalIndex, certificateSerialNumber, password, out terminal, out certificate);

            Context context = createContext();

            XMLSignature signature = XMLSignature.parse(document, context);

            XMLSignature counterSign = signature.createCounterSignature();

            counterSign.addKeyInfo(certificate.SignatureCertificate);
            if (canonicalizationMethod != null)
                counterSign.SignedInfo.CanonicalizationMethod = canonicalizationMethod;

            BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256));
            counterSign.sign(signer);

            return signature.Element.OwnerDocument;
        }

        /// <summary>
        /// Upgrades the main signature and its counter-signatures to type T, then writes the
        /// document to outputStream, which is not closed. Whitespace is always preserved on load.
        /// Counter-signatures sit inside the main signature's unsigned properties in XAdES, so
        /// copying the main signature's content at the end carries them too.
        /// </summary>
        public void UpgradeGuarantee(Stream document, Stream outputStream, bool preserveWhitespace, TimestampConfig tsConfig)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.PreserveWhitespace = true;

            using (var xr = System.Xml.XmlReader.Create(document))
            {
                xmlDocument.Load(xr);
            }

            Context context = createContext(tsConfig);
            context.Document = xmlDocument;
            XMLSignature signature = XMLSignature.parse(xmlDocument, context);

            var content = new List<XMLSignature>();
            // SignatureType is compared with <, so only signatures ordered below T are upgraded.
            // Signatures already at T or above are left as they are.
            if (signature.SignatureType < SignatureType.T)
            {
                content.Add(signature);
            }
            // AllCounterSignatures may be null. In that case ?. yields null and the AddRange below
            // is skipped.
            var counterSignatures = signature.AllCounterSignatures?.Where(x => x.SignatureType < SignatureType.T);
            if (counterSignatures != null)
            {
                content.AddRange(counterSignatures);
            }

            // If nothing is below type T, the method throws instead of writing an unchanged
            // document.
            if (!content.Any())
            {
                throw new Exception("upgrade edilecek bir imza bulunamadı.");
            }

            foreach (var item in content)
            {

                item.upgrade(SignatureType.T);
            }

            // The upgraded document is saved and reloaded into a separate XmlDocument with
            // whitespace kept, and that copy is the one written out.
            System.Xml.XmlDocument @out = new System.Xml.XmlDocument();
            using (var stm = new MemoryStream())
            {
                xmlDocument.Save(stm);
                stm.Position = 0;

                @out.PreserveWhitespace = true;
                @out.Load(stm);
            }

            // The indexer returns null when there is no XML-DSig Signature element, which the
            // check below handles. Otherwise the first Signature in document order is overwritten
            // with the main signature's upgraded content.
            var child = @out.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0];
            if (child == null)
            {
                throw new Exception(@"Yükseltilecek imza bulunamadı.");
            }
            child.InnerXml = signature.Element.InnerXml;

            @out.Save(outputStream);
        }
    }
}
