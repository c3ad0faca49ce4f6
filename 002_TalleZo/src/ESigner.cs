/*
 * Builds and upgrades CAdES signatures with the e-signature library. An ESigner is created from a
 * Content and keeps only its signable part; the password-based methods call Prepeare to find the
 * terminal and certificate, open a card session and log in. They then build a card signer, sign,
 * and log out and close the session in a finally block. The signer-based overloads hold the
 * signing logic and return the encoded signed-data bytes. The static upgrade methods read an
 * existing container with a Context from createContext, upgrade its signatures and write the
 * result out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.constraints;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using tr.gov.tubitak.uekae.esya.api.cmssignature.signature;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.common.util;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.signature.config;
using TalleZo.Requirements;

namespace TalleZo
{
    /// <summary>
    /// Holds two attribute lists: an optional list the caller may replace, and a default list whose
    /// reference cannot be replaced and which starts with one signing-time attribute.
    /// </summary>
    public class ESignAttributes
    {
        public List<IAttribute> OptionalSignAttributes
        {
            get
            {
                return _optionalAttributes;
            }
            set
            {
                _optionalAttributes = value;
            }
        }

        public List<IAttribute> DefaultAttributes
        {
            get
            {
                return _defaultAttributes;
            }
        }

        private List<IAttribute> _optionalAttributes = new List<IAttribute>();
        /// <summary>
        /// The signing time here is captured in UTC when the ESignAttributes instance is created,
        /// not when a signature is made.
        /// </summary>
        private List<IAttribute> _defaultAttributes = new List<IAttribute>
        {
            new SigningTimeAttr(DateTime.UtcNow)
        };
    }

    /// <summary>
    /// İmzalama sınıfı.
    /// </summary>
    public class ESigner
    {
        /// <summary>
        /// Requires a current licence, with no module check, before anything else, so a missing or
        /// expired licence makes construction fail. Only content is null-checked; signParams is
        /// stored as given and is dereferenced later by the signing methods.
        /// </summary>
        public ESigner(Content content, ESignParams signParams, DigestAlgorithms signAlgorithm)
        {
            Licence.CheckLicence();
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            // Only the signable part of the content is kept; every signing method reads it from
            // this property.
            SignableContent = content.SignableContent;
            _signatureParameteres = signParams;
            SignAlgorithm = signAlgorithm;
        }

        #region Fields

        ESignParams _signatureParameteres;
        ESignAttributes _signOptionalAttributes = new ESignAttributes();

        #endregion

        #region Properties

        internal ISignable SignableContent { get; set; }

        public ESignParams SignatureParameteres
        {
            get
            {
                return _signatureParameteres;
            }
            protected set
            {
                _signatureParameteres = value;
            }
        }

        internal ESignAttributes SignAttributes
        {
            get
            {
                return _signOptionalAttributes;
            }
            set
            {
                _signOptionalAttributes = value;
            }
        }
        /// <summary>
        /// İmza mekanizmasını belirler. Varsayılan olarak SHA256 algoritması kullanır.
        /// </summary>
        public DigestAlgorithms SignAlgorithm { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Finds the library type by comparing the enum member's name with each library type's
        /// name(). For TYPE_BES, a library type whose name() is exactly "TYPE_BES" must exist; when
        /// none matches, a general Exception is thrown.
        /// </summary>
        internal static ESignatureType GetESignatureTypeObject(ESignatureTypes esignType)
        {
            string signatureTypeName = esignType.ToString();
            ESignatureType t = ESignatureType.values().Where(x => x.name() == signatureTypeName).FirstOrDefault();
            if (t is null)
            {
                throw new Exception("´" + signatureTypeName + "` tipinde ESignatureType bulunamadı!");
            }
            return t;
        }

        /// <summary>
        /// İmza için ön tanımlara ait işlemleri yapar.
        /// </summary>
        /// <param name="terminalIndex">İmzalama terminal indexi</param>
        /// <param name="certificateSerial">İmzalama sertifikası seri numarası</param>
        /// <param name="password">Pin</param>
        /// <param name="terminal">Out terminal</param>
        /// <param name="certificate">Out sertifika</param>
        /// <exception cref="TerminalNotFoundException">Terminal bulunamadı.</exception>
        /// <exception cref="CertificateNotFoundException">Sertifika bulunamadı.</exception>
        /// <exception cref="SmartCardLoginException">Pin Hatalı!</exception>
        protected void Prepeare(long terminalIndex, string certificateSerial, string password, out Terminal terminal, out Certificate certificate)
        {
            // Steps run in order: terminal, then certificate, then session and login. A failure
            // before openSession leaves nothing open for the caller to clean up.
            terminal = Terminal.GetTerminalByIndex(terminalIndex);
            if (terminal == null)
            {
                throw new TerminalNotFoundException($"{terminalIndex} index değerinde terminal bulunamadı.");
            }

            certificate = terminal.GetSignatureCertificate(certificateSerial);
            if (certificate == null)
            {
                throw new CertificateNotFoundException("Sertifika bulunamadı.");
            }

            // The session is opened on the certificate's slot. If login fails it is closed here
            // before the SmartCardLoginException is thrown, and that exception keeps only the
            // original message. After a normal return the caller owns the open, logged-in session.
            terminal.SmartCard.openSession((long)certificate.SlotId);
            try
            {
                terminal.SmartCard.login(password);
            }
            catch (Exception ex)
            {
                terminal.SmartCard.closeSession();
                throw new SmartCardLoginException("SmartCard oturum açma başarısız! " + ex?.Message);
            }
        }

        /// <summary>
        /// İmzalama değerini verir.
        /// </summary>
        /// <param name="terminalIndex">İmzalama terminal indexi</param>
        /// <param name="certificateSerial">İmzalama sertifikası seri numarası</param>
        /// <param name="password">Pin</param>
        /// <param name="dataToBeSign">İmzalanacak veri</param>
        public byte[] GetSignatureValue(string password, long terminalIndex, string certificateSerial, byte[] dataToBeSign)
        {
            Terminal terminal = null;
            Certificate certificate = null;

            Prepeare(terminalIndex, certificateSerial, password, out terminal, out certificate);

            byte[] signatureValue = null;

            try
            {
                // Signs the given bytes directly with the card's signer and builds no CMS
                // structure. The algorithm is chosen by SignerUtil from the certificate and
                // SignAlgorithm.
                signatureValue = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, SignAlgorithm)).sign(dataToBeSign);
            }
            finally
            {
                // Logout comes before closeSession and runs even when signing throws, so the card
                // is logged out when this method returns.
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
            }

            return signatureValue;
        }

        /// <summary>
        /// İmzalama işlemini yapar
        /// </summary>
        /// <param name="signer">Signer</param>
        /// <param name="certificate">Sertifika</param>
        /// <param name="signatureType">İmza türü</param>
        /// <param name="includeContent">Az sonra verilen ünza değerinin berabernde gönderin mi?</param>
        /// <param name="signingTime">İmzalama tarihi'ni dilerseniz manuel olarak ekleyebilirsiniz veya kendisi ekler.</param>
        /// <returns></returns>
        public byte[] Sign(BaseSigner signer, Certificate certificate, ESignatureTypes signatureType = ESignatureTypes.TYPE_BES, bool includeContent = true, DateTime? signingTime = null)
        {
            // Requires the CAdES module. A signing-time attribute is added only when signingTime
            // is given, converted with ToUniversalTime: a Utc value is kept, while a Local or
            // Unspecified one is shifted from local time.
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            var attributes = new List<IAttribute>();
            if (signingTime != null)
            {
                attributes.RemoveAll(x => x is SigningTimeAttr);
                attributes.Add(new SigningTimeAttr(((DateTime)signingTime).ToUniversalTime()));
            }

            BaseSignedData signedData = new BaseSignedData();
            // includeContent decides whether the content is embedded in the encoded structure
            // (attached) or left out (detached).
            signedData.addContent(SignableContent, includeContent);
            // Sets the flag on the ESignParams object this signer holds, so it stays off for every
            // later call that uses the same parameters.
            SignatureParameteres.ValidateCertificateBeforeSigning = false;
            signedData.addSigner(GetESignatureTypeObject(signatureType), certificate.SignatureCertificate, signer, attributes, SignatureParameteres.Params);
            return signedData.getEncoded();
        }

        /// <summary>
        /// İmzalama işlemini yapar.
        /// </summary>
        /// <param name="password">Pin</param>
        /// <param name="terminalIndex">Terminal index</param>
        /// <param name="certificateSerial">Sertifika seri numarası</param>
        /// <param name="includeContent">Az sonra verilen ünza değerinin berabernde gönderin mi?</param>
        /// <param name="signatureType">İmza türünü belirler. Varsayılan olarak TYPE_BES</param>
        /// <returns></returns>
        public byte[] Sign(string password, long terminalIndex, string certificateSerial, bool includeContent, ESignatureTypes signatureType = ESignatureTypes.TYPE_BES)
        {
            // Logs in through Prepeare and builds the card signer. It delegates to the
            // signer-based overload with the current UTC time, so the signature always gets a
            // signing time, then logs out and closes the session in finally.
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            byte[] signature = null;
            Terminal terminal = null;
            Certificate certificate = null;

            Prepeare(terminalIndex, certificateSerial, password, out terminal, out certificate);

            try
            {
                BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, SignAlgorithm));
                signer.getAlgorithmParameterSpec();
                signature = Sign(signer, certificate, signatureType, includeContent, DateTime.UtcNow);
            }
            finally
            {
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
            }
            return signature;
        }

        /// <summary>
        /// İmzalama işlemini yapar.
        /// </summary>
        /// <param name="signer">Signer</param>
        /// <param name="certificate">Sertifika</param>
        /// <param name="signatureType">İmza türü</param>
        /// <param name="signingTime">İmzalama tarihi'ni dilerseniz manuel olarak ekleyebilirsiniz veya kendisi ekler.</param>
        /// <returns></returns>
        public byte[] SignParallel(BaseSigner signer, Certificate certificate, ESignatureTypes signatureType, DateTime? signingTime = null)
        {
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            var attributes = new List<IAttribute>();
            if (signingTime != null)
            {
                attributes.RemoveAll(x => x is SigningTimeAttr);
                attributes.Add(new SigningTimeAttr(((DateTime)signingTime).ToUniversalTime()));
            }

            // Unlike Sign, this parses SignableContent's data as an existing signed-data structure
            // and adds a new signer beside the signers already there. The content must therefore
            // already be a CMS signature.
            BaseSignedData signedData = new BaseSignedData(SignableContent.getContentData());
            signedData.addSigner(GetESignatureTypeObject(signatureType), certificate.SignatureCertificate, signer, attributes, SignatureParameteres.Params);
            return signedData.getEncoded();
        }

        /// <summary>
        /// İmzalama işlemini yapar.
        /// </summary>
        /// <param name="password">Pin</param>
        /// <param name="terminalIndex">Terminal index</param>
        /// <param name="certificateSerial">Sertifika seri numarası</param>
        /// <param name="signatureType">İmza türünü belirler. Varsayılan olarak TYPE_BES</param>
        /// <returns></returns>
        public byte[] SignParallel(string password, long terminalIndex, string certificateSerial, ESignatureTypes signatureType)
        {
            // This overload does no licence check of its own. The CAdES check runs in the overload
            // it calls, after the card session is already open, and a failure there still reaches
            // the finally block.
            Terminal terminal = null;
            Certificate certificate = null;
            byte[] signature = null;

            Prepeare(terminalIndex, certificateSerial, password, out terminal, out certificate);

            try
            {
                BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, SignAlgorithm));
                signature = SignParallel(signer, certificate, signatureType, DateTime.UtcNow);
            }
            finally
            {
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
            }
            return signature;
        }

        /// <summary>
        /// Parses the content as existing signed data and adds a counter signature, which signs the
        /// chosen signer's signature rather than the content itself.
        /// </summary>
        public byte[] SignSerial(string password, long terminalIndex, string certificateSerial, ESignatureTypes signatureType)
        {
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            Terminal terminal = null;
            Certificate certificate = null;
            byte[] signature = null;

            Prepeare(terminalIndex, certificateSerial, password, out terminal, out certificate);
            try
            {
                BaseSignedData content = new BaseSignedData(SignableContent.getContentData());
                BaseSigner signer = terminal.SmartCard.getSigner(certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, SignAlgorithm));
                List<IAttribute> attributes = new List<IAttribute>
                {
                    new SigningTimeAttr(DateTime.UtcNow)
                };
                // The counter signature goes onto the last signer only, with the signing time of this call.
                content.getAllSigners().LastOrDefault().addCounterSigner(GetESignatureTypeObject(signatureType), certificate.SignatureCertificate, signer, attributes, SignatureParameteres.Params);
                // The encoded result holds the whole structure: the existing signers plus the new
                // counter signature.
                signature = content.getEncoded();
            }
            catch (tr.gov.tubitak.uekae.esya.api.cmssignature.NotSignedDataException ex)
            {
                throw new NotSignedDataException(ex);
            }
            finally
            {
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
            }
            return signature;
        }


        /// <summary>
        /// İmzayı revize eder 
        /// </summary>
        /// <param name="source">Kaynak</param>
        /// <param name="format">İmza tipi</param>
        /// <param name="upgradeType">Revize edilecek tip</param>
        /// <returns></returns>
        public static MemoryStream Upgrade(Stream source, SignatureFormats format, SignatureTypes upgradeType, TimestampConfig timestampConfig = null)
        {
            // Checks the licence, then also loads the library's licence file from the default path
            // before reading. A timestampConfig given here replaces the one createContext took
            // from AppSettings.
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            ESignLicense.SetLicence();
            Context context = createContext();

            if (timestampConfig != null)
            {
                context.getConfig().setTimestampConfig(timestampConfig);
            }

            // Format and type are converted by member name, so each name must exist in the library
            // enum; otherwise Enum.Parse throws ArgumentException.
            SignatureContainer sContainer = SignatureFactory.readContainer((SignatureFormat)Enum.Parse(typeof(SignatureFormat), format.ToString()), source, context);
            // Only the last top-level signature from getSignatures is upgraded. Its counter
            // signatures and the other top-level signatures are left as they are.
            sContainer.getSignatures().LastOrDefault().upgrade((SignatureType)Enum.Parse(typeof(SignatureType), upgradeType.ToString()));
            MemoryStream stream = new MemoryStream();
            sContainer.write(stream);
            // Rewinds the stream so the caller reads the written container from its start.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        ///<summary>
        ///<para>
        /// Verilen imza turunu imzaya ve varsa imzadaki shareholder imzalarindaki tum upgradeleri gerceklestirir. 
        ///</para>
        ///</summary>
        private static void upgradeSignatureAndCounterSignatures(Signature signature, SignatureType upgradeType)
        {
            // Works depth-first: it upgrades the signature itself, then each of its counter
            // signatures at any nesting depth.
            try
            {
                signature.upgrade(upgradeType);
            }
            catch (Exception ex)
            {
                // An exception whose message is exactly "Signature type is already ESXLong." is
                // ignored, so an already upgraded signature does not stop the walk. Any other
                // exception propagates and aborts the whole upgrade.
                if (ex.Message != "Signature type is already ESXLong.")
                {
                    throw ex;
                }
            }

            foreach (Signature counterSignature in signature.getCounterSignatures())
            {
                upgradeSignatureAndCounterSignatures(counterSignature, upgradeType);
            }
        }

        /// <summary>
        /// İmzayı revize eder 
        /// </summary>
        /// <param name="source">Kaynak</param>
        /// <param name="format">İmza tipi</param>
        /// <param name="upgradeType">Revize edilecek tip</param>
        /// <returns></returns>
        public static MemoryStream UpgradeAll(Stream source, SignatureFormats format, SignatureTypes upgradeType, TimestampConfig timestampConfig = null)
        {
            // Setup matches Upgrade, but every top-level signature is upgraded together with all
            // of its counter signatures, not only the last one.
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            ESignLicense.SetLicence();
            Context context = createContext();

            if (timestampConfig != null)
            {
                context.getConfig().setTimestampConfig(timestampConfig);
            }

            SignatureContainer sContainer = SignatureFactory.readContainer((SignatureFormat)Enum.Parse(typeof(SignatureFormat), format.ToString()), source, context);
            foreach (var baseSignature in sContainer.getSignatures())
            {
                upgradeSignatureAndCounterSignatures(baseSignature, (SignatureType)Enum.Parse(typeof(SignatureType), upgradeType.ToString()));
            }

            var result = new MemoryStream();
            sContainer.write(result);
            result.Seek(0, SeekOrigin.Begin);
            return result;
        }

        /// <summary>
        /// İmzayı revize eder 
        /// </summary>
        /// <param name="source">Kaynak</param>
        /// <param name="target">Hedef</param>
        /// <param name="format">İmza tipi</param>
        /// <param name="upgradeType">Revize edilecek tip</param>
        /// <returns></returns>
        public static void UpgradeAll(Stream source, Stream target, SignatureFormats format, SignatureTypes upgradeType, TimestampConfig timestampConfig = null)
        {
            Licence.CheckLicence(Licence.LicenceModules.CAdES);
            ESignLicense.SetLicence();
            Context context = createContext();

            if (timestampConfig != null)
            {
                context.getConfig().setTimestampConfig(timestampConfig);
            }

            SignatureContainer sContainer = SignatureFactory.readContainer((SignatureFormat)Enum.Parse(typeof(SignatureFormat), format.ToString()), source, context);
            foreach (var baseSignature in sContainer.getSignatures())
            {
                upgradeSignatureAndCounterSignatures(baseSignature, (SignatureType)Enum.Parse(typeof(SignatureType), upgradeType.ToString()));
            }
            // Writes into the caller's stream and rewinds it, so target must be writable and
            // seekable. The caller keeps ownership and disposes it.
            sContainer.write(target);
            target.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// İmzalama işlemlerini yapmak için gerekli olan context'i oluşturur.
        /// </summary>
        /// <returns></returns>
        public static Context createContext()
        {
            Uri uri;
            Context context;

            // The working directory must parse as an absolute URI or absolute path, otherwise the
            // Uri constructor throws. The config is loaded from the ConfigFile path.
            uri = new Uri(AppSettings.WorkingDirectory);
            context = new Context(new Uri(uri.AbsoluteUri));
            Config cfg = new Config(new ConfigFile().FileFullName);

            // The timestamp config from AppSettings replaces the one read from the config file,
            // and it is set on cfg before cfg is attached to the context.
            cfg.setTimestampConfig(AppSettings.TimeStamp.GetTimestampConfig());
            context.setConfig(cfg);

            return context;
        }

        #endregion
    }
}
