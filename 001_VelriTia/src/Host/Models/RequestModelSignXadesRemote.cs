/*
 * Runs a remote XAdES signing round trip over a duplex WCF channel. SignRemote checks the
 * endpoint, terminal and certificate, then sends the certificate bytes and the file id to the sign
 * service. While that call runs, the service calls back into this same object through
 * ISignServiceCallback. The callback sign method resets the smart card session, logs in with the
 * request password and signs the received bytes with RSA over SHA-256. It logs out and closes the
 * session whether signing succeeds or fails, so the terminal, certificate and password must stay
 * valid until SignData returns.
 */
using TalleZo;
using VelriTia.XmlRemoteSignService;
using VelriTia.XmlRemoteSignService.XmlRemoteSignService;
using System;
using System.Net;
using System.ServiceModel;
using System.Reflection;

namespace VelriTia.Host.Models
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class RequestModelSignXadesRemote : RequestModelSign, ISignServiceCallback
    {
        public RequestModelSignXadesRemote(HttpListenerRequest req) : base(req) { }

        public RequestModelSignXadesRemote(HttpListenerRequest req, System.IO.MemoryStream inputStream) : base(req, inputStream) { }

        public string FileId
        {
            get
            {
                return GetValue("fileId");
            }
        }

        /// <summary>
        /// Signer Web Service URL (örn: https://localhost:50001/XmlRemoteSignService)
        /// </summary>
        [Obfuscation(Exclude = false, Feature = "-rename")]
        public string Endpoint
        {
            get
            {
                return GetValue("endPoint");
            }
        }

        [Obfuscation(Exclude = false, Feature = "-rename")]
        public void SignRemote()
        {
            // The checks run before any channel is opened, so a missing endpoint, terminal,
            // certificate or certificate binary fails early with its own exception type.
            string endpoint = Endpoint;
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentException("Geçersiz endPoint değeri.", "EndPoint");

            if (Terminal == null)
                throw new TerminalNotFoundException("Terminal bulunamadı.");
            if (this.Certificate == null)
                throw new CertificateNotFoundException("Sertifika bulunamadı.");
            if (this.Certificate.SignatureCertificate == null)
                throw new CertificateNotFoundException("SignatureCertificate bulunamadı.");

            var certBytes = this.Certificate.SignatureCertificate.getBytes();
            if (certBytes == null || certBytes.Length == 0)
                throw new CertificateNotFoundException("Sertifika binary değeri oluşturulamadı.");

            SignServiceClient client = null;
            InstanceContext ctx = null;
            try
            {
                // The InstanceContext wraps this object, so the duplex client sends the service's
                // callbacks (getSignatureAlgorithmStr and sign) back to this instance.
                ctx = new InstanceContext(this);
            }
            catch (Exception ex)
            {
                throw new Exception("InstanceContext oluşturulamadı: " + ex.Message + "\r\n" + ex.StackTrace);
            }
            try
            {
                // The binding configuration name must exist in the application config, while the
                // request's endpoint supplies the remote address.
                client = new SignServiceClient(ctx, "WSDualHttpBinding_ISignService", endpoint);
            }
            catch (Exception ex)
            {
                throw new Exception("SignServiceClient oluşturulamadı: " + ex.Message + "\r\n" + ex.StackTrace);
            }

            try
            {
                // SignData can trigger sign callbacks on this object while it runs. Close is
                // reached only on success; on failure, Abort drops the channel without the
                // graceful close.
                client.SignData(certBytes, FileId);
                client.Close();
            }
            catch (Exception ex)
            {
                try { client.Abort(); } catch { }
                throw new Exception("client.SignData() başarısız: " + ex.Message);
            }
        }

        string ISignServiceCallback.getSignatureAlgorithmStr()
        {
            // This is the same algorithm string later passed to getSigner, so the reported
            // algorithm matches the one actually used.
            return "RSA-with-" + DigestAlgorithms.SHA256.ToString();
        }

        byte[] ISignServiceCallback.sign(byte[] aData)
        {
            //imza
            var terminal = this.Terminal;
            if (terminal == null)
                throw new TerminalNotFoundException("Terminal bulunamadı.");

            // Logout and close are tried first, with errors ignored, to clear any session left
            // from an earlier call before a fresh session is opened.
            try
            {
                terminal.SmartCard.logout();
            }
            catch (Exception) { }
            try
            {
                terminal.SmartCard.closeSession();
            }
            catch (Exception) { }

            // SlotId is nullable; .Value throws when the certificate carries no slot.
            terminal.SmartCard.openSession(this.Certificate.SlotId.Value);
            try
            {
                terminal.SmartCard.login(this.Password);
            }
            catch (Exception excep)
            {
                // When login fails, only the session is closed, since there is no logged-in state
                // to end.
                terminal.SmartCard.closeSession();
                throw new SmartCardLoginException(string.Format("SmartCard oturum açma başarısız! {0}", excep?.Message));
            }
            try
            {
                var signer = terminal.SmartCard.getSigner(this.Certificate.SignatureCertificate, "RSA-with-" + DigestAlgorithms.SHA256.ToString());
                byte[] imzaSonuc = signer.sign(aData);

                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();

                return imzaSonuc; //imzalanan veri
            }
            catch (Exception)
            {
                // The failure path mirrors the success path: it logs out and closes the session,
                // then rethrows the original exception.
                terminal.SmartCard.logout();
                terminal.SmartCard.closeSession();
                throw;
            }
        }
    }
}
