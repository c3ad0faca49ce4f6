/*
 * Performs a raw smart-card signature without the ESigner layer. It finds the terminal by index
 * and the certificate by serial, then opens a session on that certificate's slot and logs in. It
 * signs the posted bytes with the SHA256-based algorithm that fits the certificate. Each path that
 * opens the session also closes it.
 */
using TalleZo;
using System;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignBase : RequestModelCertificate
    {
        private IFile _file;
        public RequestModelSignBase(HttpListenerRequest req) : base(req) { }
        public RequestModelSignBase(HttpListenerRequest req, System.IO.MemoryStream inputStream) : base(req, inputStream) { }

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
                if (_file == null)
                    _file = new PostedFile(this);

                return _file;
            }
        }

        public virtual byte[] GetSignedContent()
        {
            // A null from the index lookup becomes TerminalNotFoundException.
            var terminal = Terminal.GetTerminalByIndex(terminalIndex, false);
            if (terminal == null)
                throw new TerminalNotFoundException($"{this.terminalIndex} index değerinde terminal bulunamadı.");

            var certificate = terminal.GetSignatureCertificate(CertificateSerialNumber);
            if (certificate == null)
                throw new CertificateNotFoundException("Sertifika bulunamadı.");

            // SlotId is nullable, and .Value throws InvalidOperationException before any session
            // exists when it has no value.
            terminal.SmartCard.openSession(certificate.SlotId.Value);
            try
            {
                terminal.SmartCard.login(Password);
            }
            catch (Exception ex)
            {
                // After a failed login there is nothing to log out of, so only the session is
                // closed before the exception is rethrown with the card's message.
                terminal.SmartCard.closeSession();
                throw new SmartCardLoginException(string.Format("SmartCard oturum açma başarısız! {0}", ex?.Message));
            }

            byte[] content = null, sign = null;
            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    File.GetStream().CopyTo(ms);
                    content = ms.ToArray();
                }

                // The digest is fixed at SHA256 here; no request field selects it.
                sign = terminal.SmartCard.getSigner(
                        certificate.SignatureCertificate, SignerUtil.FindSignatureAlgorithm(certificate.SignatureCertificate, DigestAlgorithms.SHA256)
                    ).sign(content);
            }
            finally
            {
                // Runs whether signing succeeds or throws, so the card is always logged out and
                // released.
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
            }

            return sign;
        }
    }
}
