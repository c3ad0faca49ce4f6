/*
 * Signs posted content with a smart-card certificate through the TalleZo ESigner. The request
 * fields select the signature type, the digest algorithm, whether content is included, and the
 * timestamp server. getSigner builds the signer from getUnsignedContent, a virtual hook that
 * subclasses override to sign something other than the posted file. GetSignedContent then passes
 * the password, terminal index and certificate serial.
 */
using TalleZo;
using System;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSign : RequestModelCertificate
    {
        private IFile _file;
        public RequestModelSign(HttpListenerRequest req) : base(req) { }
        public RequestModelSign(HttpListenerRequest req, System.IO.MemoryStream inputStream) : base(req, inputStream) { }

        public bool IncludeContent
        {
            get
            {
                var got = false;
                // bool.TryParse accepts only true or false, ignoring case; a missing or other
                // value leaves false.
                bool.TryParse(GetValue("includeContent"), out got);
                return got;
            }
        }

        public ResponseTypes ResponseType
        {
            get
            {
                var str = GetValue("responseType") ?? GetValue("returnType");
                ResponseTypes val = ResponseTypes.Binary;

                if (string.IsNullOrWhiteSpace(str)) return val;

                if (!Enum.TryParse<ResponseTypes>(str, true, out val))
                    throw new ArgumentException($"´{str}`, geçerli bir [responseType] değeri değil. {ResponseTypes.Binary} veya {ResponseTypes.Json} değerlerinden biri geçilmeli.");

                return val;
            }
        }

        public string TimestampUrl => GetValue("timestampUrl");

        public ESignatureTypes SignatureType
        {
            get
            {
                var str = GetValue("signatureType");
                if (string.IsNullOrEmpty(str))
                    return ESignatureTypes.Detached;
                else
                {
                    ESignatureTypes val = ESignatureTypes.Detached;
                    // The parse is case-sensitive; an empty value means Detached, while an unknown
                    // name throws instead of defaulting.
                    if (!Enum.TryParse<ESignatureTypes>(str, out val))
                        throw new ArgumentException($"´{str}` değeri [signatureType] geçerli bir imza tipi değil.");
                    return val;
                }
            }
        }

        public DigestAlgorithms DigestAlgorithm
        {
            get
            {
                // SHA256 is used when digestAlgorithm is absent; an unparseable value throws.
                DigestAlgorithms val = DigestAlgorithms.SHA256;
                var str = GetValue("digestAlgorithm");
                if (!string.IsNullOrWhiteSpace(str))
                {
                    if (!Enum.TryParse<DigestAlgorithms>(str, out val))
                        throw new ArgumentException($"`{str}´ değeri [digestAlgorithm] geçerli bir imza algoritması değil.");
                }
                return val;
            }
        }

        protected ESigner getSigner()
        {
            var content = getUnsignedContent();
            var settingSignature = new ESignParams(new SignerPolicy(), null);
            // Pre-sign certificate validation is turned off, and a null TimestampUrl is passed
            // through unchanged.
            settingSignature.ValidateCertificateBeforeSigning = false;
            settingSignature.TimeStampServerInfo = new ESignParams.TimestampSettings
            {
                HostUrl = this.TimestampUrl,
                CustomerId = 0,
                CustomerPassword = "1234567890",
                DigestAlgorithm = DigestAlgorithms.SHA512
            };
            return new ESigner(content, settingSignature, this.DigestAlgorithm);
        }

        public string Password
        {
            get
            {
                var val = GetValue("password");

                if (string.IsNullOrWhiteSpace(val))
                    throw new ArgumentException("Parola [password] gönderilmedi.");

                return val;
            }
        }

        public IFile File
        {
            get
            {
                // Created on first access, so a missing content item surfaces only when signing
                // reads the file.
                if (_file == null)
                    _file = new PostedFile(this);

                return _file;
            }
        }

        protected virtual Content getUnsignedContent()
        {
            return TalleZo.Content.ContentFromStream(File.GetStream());
        }

        /// <summary>
        /// getSigner runs before the arguments, so a missing content error comes before a missing
        /// password error.
        /// </summary>
        public virtual byte[] GetSignedContent() => getSigner().Sign(Password, TerminalIndex, CertificateSerialNumber, IncludeContent, SignatureType);
    }
}
