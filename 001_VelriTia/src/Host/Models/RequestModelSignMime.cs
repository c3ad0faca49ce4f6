/*
 * Builds an S/MIME multipart/signed message around signature bytes produced elsewhere, using
 * MimeKit only for the MIME structure. The message comes either from the uploaded file through
 * GetMimeMessage or from the internal constructor. getUnsignedContent runs MimeKit's Sign on a
 * copy with DummyESContext, whose Sign only records the exact bytes MimeKit would sign, and
 * returns them as Content. GetSignedContent then signs the cached message with ESContext, which
 * hands back the bytes from base.GetSignedContent as the smime.p7s part.
 */
using MimeKit;
using MimeKit.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriTia.Host.Models
{
    public class RequestModelSignMime : RequestModelSign
    {
        public RequestModelSignMime(HttpListenerRequest req, MemoryStream inputStream) : base(req, inputStream)
        {
        }
        /// <summary>
        /// Cached message, set by the internal constructor or by the first GetMimeMessage call.
        /// getUnsignedContent reads this field directly and does not load it itself.
        /// </summary>
        private MimeMessage message = null;
        /// <summary>
        /// Lets code in this assembly pass in a message that is already parsed, so GetMimeMessage
        /// never loads File.
        /// </summary>
        internal RequestModelSignMime(HttpListenerRequest req, MimeMessage msg, MemoryStream inputStream) : base(req, inputStream)
        {
            this.message = msg;            
        }

        public RequestModelSignMime(HttpListenerRequest req)
            :base(req)
        {

        }

        /// <summary>
        /// Returns the cached message, loading it from File's stream only once; later calls return
        /// the same instance, including any changes that Sign made to it.
        /// </summary>
        public MimeMessage GetMimeMessage()
        {
            if(this.message != null)
            {
                return message;
            }
            else
            {
                message = MimeMessage.Load(this.File.GetStream());
                return message;
            }
        }

        protected override TalleZo.Content getUnsignedContent()
        {
            MimeMessage message = null;
            // The message is copied by writing it out and parsing it again, because
            // MimeMessage.Sign replaces the body with a multipart/signed wrapper. Signing the copy
            // leaves this.message untouched for GetSignedContent, and the copy, which holds only a
            // placeholder signature, is discarded.
            using (var is_ = new MemoryStream())
            {
                this.message.WriteTo(is_);
                is_.Position = 0; 
                message = MimeMessage.Load(is_);
            }
            var context = new DummyESContext();
            // MimeKit calls DummyESContext.Sign with the prepared body stream, so after this call
            // UnsignedMime holds the bytes to be signed.
            message.Sign(context);

            return new TalleZo.Content(context.UnsignedMime);
        }

        public override byte[] GetSignedContent()
        {
            // Uses the cached message, so the signature is added to the same instance that
            // GetMimeMessage returns.
            var message = this.GetMimeMessage();
            // The bytes from the base class are not inspected here; ESContext places them as the
            // body of the smime.p7s part.
            var mimeSignPart = base.GetSignedContent();
            // micalg, kartın kullandığı özet algoritmasını bildirir (yalnız Sign(ctx) sha-1 derdi).
            message.Sign(new ESContext(mimeSignPart), this.DigestAlgorithm == TalleZo.DigestAlgorithms.SHA512 ? MimeKit.Cryptography.DigestAlgorithm.Sha512 : MimeKit.Cryptography.DigestAlgorithm.Sha256);

            // The whole signed message, headers included, is serialized into the returned byte
            // array.
            using (var is_ = new MemoryStream())
            {             
                    message.WriteTo(is_);
                    return is_.ToArray();
            }
        }  
        /// <summary>
        /// Aşağıdaki iki bağlam için MimeKit 4'ün asenkron üyeleri; bağlamlar eşzamanlı çalışır.
        /// </summary>
        private abstract class SyncCryptographyContext : CryptographyContext
        {
            public override Task<MimePart> EncryptAsync(IEnumerable<MailboxAddress> recipients, Stream content, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override Task ImportAsync(Stream stream, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override Task<MimePart> ExportAsync(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override Task<MimeEntity> DecryptAsync(Stream encryptedData, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override Task<DigitalSignatureCollection> VerifyAsync(Stream content, Stream signatureData, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Wraps the synchronous Sign in a completed task, so async signing reaches the same
            /// Sign override as sync signing.
            /// </summary>
            public override Task<MimePart> SignAsync(MailboxAddress signer, DigestAlgorithm digestAlgo, Stream content, CancellationToken cancellationToken = default)
            {
                return Task.FromResult(Sign(signer, digestAlgo, content, cancellationToken));
            }
        }

        /// <summary>
        /// A signing context that computes nothing and returns a prepared signature as the S/MIME
        /// signature part. Signing uses SignatureProtocol, GetDigestAlgorithmName and Sign, and any
        /// member that throws NotImplementedException fails if MimeKit calls it.
        /// </summary>
        private class ESContext : SyncCryptographyContext
        {
            protected ESContext()
            { }

            public ESContext(byte[] mimeSignPart)
            {
                this.MimeSignPart = mimeSignPart;
            }

            public byte[] MimeSignPart { get; protected set; }

            #region CryptographyContext
            public override string EncryptionProtocol
            {
                get
                {
                    return "SHA256";
                }
            }

            /// <summary>
            /// MimeKit writes this value as the protocol parameter of the multipart/signed
            /// Content-Type, so it matches the media type of the part that Sign returns.
            /// </summary>
            public override string SignatureProtocol
            {
                get
                {
                    return "application/pkcs7-signature";
                }
            }
            #endregion

            #region neverused
            public override MimePart Encrypt(System.Collections.Generic.IEnumerable<MailboxAddress> recipients, Stream content, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override DigestAlgorithm GetDigestAlgorithm(string micalg)
            {
                throw new NotImplementedException();
            }

            public override void Import(Stream stream, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override string KeyExchangeProtocol
            {
                get { throw new NotImplementedException(); }
            }

            public override bool Supports(string protocol)
            {
                throw new NotImplementedException();
            }

            public override MimePart Export(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override MimeEntity Decrypt(Stream encryptedData, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }
            #endregion

            /// <summary>
            /// Supplies the text of the micalg parameter. Known algorithms map to lowercase
            /// hyphenated names, for example Sha256 gives "sha-256" and Sha512 gives "sha-512". Any
            /// other value falls back to its enum name through ToString, and the dictionary is
            /// rebuilt on every call.
            /// </summary>
            public override string GetDigestAlgorithmName(DigestAlgorithm micalg)
            {
                Dictionary<DigestAlgorithm, string> algNames = new Dictionary<DigestAlgorithm, string>();
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha1, "sha-1");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha224, "sha-224");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha256, "sha-256");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha384, "sha-384");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha512, "sha-512");
                string alg = null;
                if (!algNames.TryGetValue(micalg, out alg))
                {
                    alg = micalg.ToString();
                }
                return alg;
            }

            /// <summary>
            /// Ignores signer, digestAlgo and content, so the returned part always carries
            /// MimeSignPart and fits only the bytes that were signed earlier. The part is marked as
            /// signed-data with the smime.p7s file name.
            /// </summary>
            public override MimePart Sign(MailboxAddress signer, DigestAlgorithm digestAlgo, Stream content, CancellationToken cancellationToken = default)
            {
                var signedPart = this.MimeSignPart;
                var signature = new MimePart("application/pkcs7-signature; name=smime.p7s; smime-type=signed-data");
                signature.Headers.Add("Content-Transfer-Encoding", "base64");
                signature.Headers.Add("Content-Disposition", "attachment; filename=smime.p7s");
                signature.Headers.Add("Content-Description", "S/MIME Cryptographic Signature");
                // ContentEncoding.Default marks the bytes as raw, so MimeKit base64-encodes them
                // on write, as the Content-Transfer-Encoding header requires.
                signature.Content = new MimeContent(new MemoryStream(signedPart), ContentEncoding.Default);
                return signature;
            }

            public override DigitalSignatureCollection Verify(Stream content, Stream signatureData, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override bool CanSign(MailboxAddress signer, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override bool CanEncrypt(MailboxAddress mailbox, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Capture-only context for the first pass. MimeKit hands its Sign method the bytes of the
        /// body it would sign, and the method stores them instead of signing; its micalg naming
        /// matches ESContext.
        /// </summary>
        private class DummyESContext : SyncCryptographyContext
        {
            #region CryptographyContext
            public override string EncryptionProtocol => "SHA256";

            public override string SignatureProtocol => "application/pkcs7-signature";

            public override string KeyExchangeProtocol => throw new NotImplementedException();
            #endregion

            #region Sign method returns the data to be signed
            /// <summary>
            /// Stays null until Sign has run.
            /// </summary>
            public byte[] UnsignedMime { get; private set; }
            #endregion

            #region neverused
            public override bool CanEncrypt(MailboxAddress mailbox, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override bool CanSign(MailboxAddress signer, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override MimeEntity Decrypt(Stream encryptedData, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override MimePart Encrypt(IEnumerable<MailboxAddress> recipients, Stream content, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override MimePart Export(IEnumerable<MailboxAddress> mailboxes, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override DigestAlgorithm GetDigestAlgorithm(string micalg)
            {
                throw new NotImplementedException();
            }

            public override string GetDigestAlgorithmName(DigestAlgorithm micalg)
            {
                Dictionary<DigestAlgorithm, string> algNames = new Dictionary<DigestAlgorithm, string>();
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha1, "sha-1");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha224, "sha-224");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha256, "sha-256");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha384, "sha-384");
                algNames.Add(MimeKit.Cryptography.DigestAlgorithm.Sha512, "sha-512");
                string alg = null;
                if (!algNames.TryGetValue(micalg, out alg))
                {
                    alg = micalg.ToString();
                }
                return alg;
            }

            public override void Import(Stream stream, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }

            public override MimePart Sign(MailboxAddress signer, DigestAlgorithm digestAlgo, Stream content, CancellationToken cancellationToken = default)
            {
                // Reads content.Length bytes from the stream's current position, so a 1,500-byte
                // body gives a 1,500-byte UnsignedMime. Convert.ToInt32 throws OverflowException
                // for lengths above int.MaxValue.
                var unsignedMime = new BinaryReader(content).ReadBytes(Convert.ToInt32(content.Length));
                this.UnsignedMime = unsignedMime;
                // An empty MimePart meets MimeKit's return type; it ends up only in the discarded
                // copy.
                return new MimePart();
            }

            public override bool Supports(string protocol)
            {
                throw new NotImplementedException();
            }

            public override DigitalSignatureCollection Verify(Stream content, Stream signatureData, CancellationToken cancellationToken = default)
            {
                throw new NotImplementedException();
            }
            #endregion
        }
    }
}
