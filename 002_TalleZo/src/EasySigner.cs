using System;
using System.Collections.Generic;
using System.IO;

namespace TalleZo
{
    /// <summary>
    /// Easysigner public içerik sayfasıdır. İmzalama işlemi hızlı bir şekilde yapılabilir.
    /// </summary>
    /// <exception cref="ArgumentNullException">Gerekli alanlar boş veya hatalı iletildiğinde fırlatılır.</exception>
    /// <exception cref="LicenceException">Geçersiz lisans hataları.</exception>
    public static class EasySigner
    {
        #region Private

        /// <summary>
        /// String parametreyi veya nesneyi kontrol eder
        /// </summary>
        /// <param name="param">Parametre</param>
        /// <param name="name">Parametre Adı</param>
        /// <exception cref="ArgumentNullException"></exception>
        private static void NullCheck(string param, string name)
        {
            // IsNullOrEmpty means an empty string is rejected the same way as null, with the
            // parameter name as the exception's ParamName.
            if (string.IsNullOrEmpty(param))
            {
                throw new ArgumentNullException(name);
            }
        }
        /// <summary>
        /// String parametreyi veya nesneyi kontrol eder
        /// </summary>
        /// <param name="param">Parametre</param>
        /// <param name="name">Parametre Adı</param>
        /// <exception cref="ArgumentNullException"></exception>
        private static void NullCheck(object param, string name)
        {
            // Used for streams and byte arrays. Only null is rejected, so an empty stream or
            // zero-length digest passes this check.
            if (param == null)
            {
                throw new ArgumentNullException(name);
            }
        }
        /// <summary>
        /// İmzalıcı nesnesi
        /// </summary>
        /// <param name="content">İçerik</param>
        /// <returns></returns>
        private static ESigner CreateSigner(Content content, ESignParams.TimestampSettings timestampSettings, DigestAlgorithms digestAlgorithm)
        {
            // The signer policy is built from null, and certificate validation before signing is
            // turned off. The chosen timestamp settings are attached here so the ESYA parameters
            // carry them into the signature.
            ESignParams signParams = new ESignParams(new SignerPolicy(null), null);
            signParams.ValidateCertificateBeforeSigning = false;
            signParams.TimeStampServerInfo = timestampSettings;
            // The ESigner constructor runs the licence check, so every signing call fails with
            // LicenceException when no valid, unexpired key is set.
            return new ESigner(content, signParams, digestAlgorithm);
        }
        #endregion
        /// <summary>
        /// Sertifika terminallerini getirir
        /// </summary>
        /// <param name="isHsm">Hsm ( Varsayılan olarak false )</param>
        /// <returns></returns>
        public static IEnumerable<Terminal> GetTerminals(bool isHsm = false)
        {
            // This only delegates. Terminals are listed separately for HSM and non-HSM devices.
            return Terminal.GetTerminals(isHsm);
        }
        /// <summary>
        /// Belirtilen terminalin imzalama sertifikalarını getirir
        /// </summary>
        /// <param name="terminalIndex">Terminal indeksi</param>
        /// <param name="isHsm">Hsm ( Varsayılan olarak false )</param>
        /// <returns></returns>
        public static IEnumerable<Certificate> GetCertificates(long terminalIndex, bool isHsm = false)
        {
            // The index refers to the same terminal list that GetTerminals returns for the same
            // isHsm value.
            return Terminal.GetTerminalByIndex(terminalIndex, isHsm).SignatureCertificates;
        }
        /// <summary>
        /// Imzalama yöntemleri cades
        /// </summary>
        public static class CAdES
        {
            /// <summary>
            /// CAdES imzalama
            /// </summary>
            /// <param name="content">İmzalanacak içerik</param>
            /// <param name="terminal">Terminal indeksi</param>
            /// <param name="certificateNumber">İmzalama sertifikası seri numarası</param>
            /// <param name="pin">Sertifika pin'i</param>
            /// <param name="includeContent">Az sonra imzalanan verinin içereği olsun</param>
            /// <param name="signatureType">İmza tipi</param>
            /// <exception cref="ArgumentNullException">Gerekli alanlar boş veya hatalı iletildiğinde fırlatılır.</exception>
            /// <exception cref="LicenceException">Geçersiz lisans hataları.</exception>
            /// <exception cref="TerminalNotFoundException">Terminal bulunamadı.</exception>
            /// <exception cref="CertificateNotFoundException">Sertifika bulunamadı.</exception>
            /// <exception cref="SmartCardLoginException">Pin Hatalı!</exception>
            /// <returns></returns>
            public static byte[] Sign(Stream content, int terminal, string certificateNumber, string pin, bool includeContent, ESignatureTypes signatureType = ESignatureTypes.TYPE_BES, ESignParams.TimestampSettings timestampSettings = null, DigestAlgorithms digestAlgorithm = DigestAlgorithms.SHA256)
            {
                // The arguments are checked before the signer is created. An empty argument
                // therefore raises ArgumentNullException before any licence or smart card error
                // can occur.
                NullCheck(content, "content");
                NullCheck(certificateNumber, "certificateNumber");
                NullCheck(pin, "pin");
                // The int terminal index widens to long for ESigner. The session on the card is
                // opened and closed inside the Sign call.
                return CreateSigner(Content.ContentFromStream(content), timestampSettings, digestAlgorithm)
                    .Sign(pin, terminal, certificateNumber, includeContent, signatureType);
            }

            /// <summary>
            /// Birden fazla imzanın olduğu bir pdf'i imzalarken kullanılır.
            /// </summary>
            /// <param name="content">İçerik</param>
            /// <param name="terminal">Terminal</param>
            /// <param name="certificateNumber">Sertifika numarası</param>
            /// <param name="pin">PİN</param>
            /// <param name="includeContent">İçerik veriyi gönder</param>
            /// <param name="signatureType">İmza tipi</param>
            /// <returns></returns>
            public static byte[] SignSerial(Stream content, int terminal, string certificateNumber, string pin, bool includeContent, ESignatureTypes signatureType = ESignatureTypes.TYPE_BES, ESignParams.TimestampSettings timestampSettings = null, DigestAlgorithms digestAlgorithm = DigestAlgorithms.SHA256)
            {
                // The content must already be CMS signed data. A counter signature is added to its
                // last signer, and other input ends in NotSignedDataException.
                NullCheck(content, "content");
                NullCheck(certificateNumber, "certificateNumber");
                NullCheck(pin, "pin");
                return CreateSigner(Content.ContentFromStream(content), timestampSettings, digestAlgorithm).SignSerial(pin, terminal, certificateNumber, signatureType);
            }

            /// <summary>
            /// Birden fazla imzanın olduğu bir pdf'i imzalarken kullanılır.
            /// </summary>
            /// <param name="content">Content</param>
            /// <param name="terminal">Terminal</param>
            /// <param name="certificateNumber">Sertifika numarası</param>
            /// <param name="pin">Pin</param>
            /// <param name="includeContent">Content'i gönder</param>
            /// <param name="signatureType">İmzalama türü</param>
            /// <returns></returns>
            public static byte[] SignParallel(Stream content, int terminal, string certificateNumber, string pin, bool includeContent, ESignatureTypes signatureType = ESignatureTypes.TYPE_BES, ESignParams.TimestampSettings timestampSettings = null, DigestAlgorithms digestAlgorithm = DigestAlgorithms.SHA256)
            {
                NullCheck(content, "content");
                NullCheck(certificateNumber, "certificateNumber");
                NullCheck(pin, "pin");
                // The existing signed data in the content is reopened and a new signer is added
                // beside the existing ones. The existing signatures are not changed.
                return CreateSigner(Content.ContentFromStream(content), timestampSettings, digestAlgorithm).SignParallel(pin, terminal, certificateNumber, signatureType);
            }

            /// <summary>
            /// Digest imzalamak için kullanılır.
            /// </summary>
            /// <param name="digest">İmzalanacak digest</param>
            /// <param name="terminal">Terminal</param>
            /// <param name="certificateNumber">Sertifika numarası</param>
            /// <param name="pin">PİN</param>
            /// <param name="signatureType">İmzalama türü</param>
            /// <returns></returns>
            public static byte[] SignDigest(byte[] digest, int terminal, string certificateNumber, string pin, ESignatureTypes signatureType = ESignatureTypes.TYPE_BES, ESignParams.TimestampSettings timestampSettings = null, DigestAlgorithms digestAlgorithm = DigestAlgorithms.SHA256)
            {
                // The digest is signed as given. It is wrapped by Content.ContentFromDigest
                // instead of being hashed from a stream.
                NullCheck(digest, "digest");
                NullCheck(certificateNumber, "certificateNumber");
                NullCheck(pin, "pin");
                // includeContent is always false here, so only the signature is produced and no
                // content is embedded.
                return CreateSigner(Content.ContentFromDigest(digest), timestampSettings, digestAlgorithm).Sign(pin, terminal, certificateNumber, false, signatureType);
            }
        }
    }
}
