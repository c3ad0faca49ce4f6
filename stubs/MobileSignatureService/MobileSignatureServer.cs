// Stands in for the operator's mobile signature SOAP service (loopback only; the phone signs with a software key).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MobileSignatureService
{
    /// <summary>
    /// SOAP 1.1 server on an HttpListener prefix (any path below it, e.g. /MobileSigner) that
    /// answers the operations of http://Solrafen/MobileSigner for one known subscriber whose key
    /// and certificate come from mobile.p12. Operations are dispatched on the body element name
    /// (the SOAPAction header is used when the body is empty).
    /// </summary>
    public sealed class MobileSignatureServer : IDisposable
    {
        public const string ServiceNamespace = "http://Solrafen/MobileSigner";
        public const string KnownPhoneNumber = "5551234567";
        public const string DefaultPrefix = "http://127.0.0.1:8096/";

        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Subscriber> subscribers = new Dictionary<string, Subscriber>();
        private readonly object stateLock = new object();
        private Subscriber lastInitialised;
        private Thread acceptThread;
        private volatile bool running;

        public string Prefix { get; }

        public MobileSignatureServer(string prefix)
            : this(prefix, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mobile.p12"), "mobile")
        {
        }

        public MobileSignatureServer(string prefix, string p12Path, string p12Password)
        {
            if (string.IsNullOrEmpty(prefix)) throw new ArgumentNullException(nameof(prefix));
            if (!prefix.EndsWith("/")) prefix += "/";
            Prefix = prefix;
            subscribers[KnownPhoneNumber] = Subscriber.Load(p12Path, p12Password);
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            if (running) return;
            listener.Start();
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MobileSignatureServer" };
            acceptThread.Start();
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            try { listener.Stop(); } catch (Exception) { }
            try { listener.Close(); } catch (Exception) { }
            acceptThread?.Join(2000);
        }

        public void Dispose()
        {
            Stop();
        }

        private void AcceptLoop()
        {
            while (running)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    if (!running) return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    Write(context.Response, 200, "text/plain; charset=utf-8",
                        "Mobile signature service stand-in (SOAP 1.1, namespace " + ServiceNamespace + ")\n");
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                string soapAction = (context.Request.Headers["SOAPAction"] ?? "").Trim().Trim('"');
                string result;
                try
                {
                    result = Dispatch(body, soapAction);
                }
                catch (SoapFaultException fault)
                {
                    Write(context.Response, 500, "text/xml; charset=utf-8", FaultEnvelope(fault.FaultCode, fault.Message));
                    return;
                }
                catch (Exception ex)
                {
                    Write(context.Response, 500, "text/xml; charset=utf-8", FaultEnvelope("soap:Server", ex.Message));
                    return;
                }
                Write(context.Response, 200, "text/xml; charset=utf-8", result);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MobileSignatureServer: " + ex);
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }

        private string Dispatch(string body, string soapAction)
        {
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.LoadXml(body);
            }
            catch (XmlException ex)
            {
                throw new SoapFaultException("soap:Client", "Malformed SOAP request: " + ex.Message);
            }

            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", SoapNamespace);
            var soapBody = doc.SelectSingleNode("/soap:Envelope/soap:Body", ns) as XmlElement;
            if (soapBody == null)
                throw new SoapFaultException("soap:Client", "Not a SOAP 1.1 envelope.");

            XmlElement operation = soapBody.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            string name;
            if (operation != null)
            {
                if (operation.NamespaceURI != ServiceNamespace)
                    throw new SoapFaultException("soap:Client", "Unexpected body element namespace: " + operation.NamespaceURI);
                name = operation.LocalName;
            }
            else
            {
                name = soapAction.Substring(soapAction.LastIndexOf('/') + 1);
            }

            switch (name)
            {
                case "setCertificateInitials":
                    {
                        Subscriber subscriber = Find(Param(operation, "phoneNumber"));
                        lock (stateLock) lastInitialised = subscriber;
                        return ResponseEnvelope(name, null);
                    }
                case "SignHash":
                    {
                        string hash64 = Param(operation, "hashForSign64");
                        Subscriber subscriber = Find(Param(operation, "phoneNumber"));
                        byte[] hash;
                        try
                        {
                            hash = Convert.FromBase64String(hash64 ?? "");
                        }
                        catch (FormatException)
                        {
                            throw new SoapFaultException("soap:Client", "INVALID_HASH: hashForSign64 is not Base64.");
                        }
                        if (hash.Length != 32)
                            throw new SoapFaultException("soap:Client", "INVALID_HASH: expected a 32-byte SHA-256 hash, got " + hash.Length + " bytes.");
                        return ResponseEnvelope(name, Convert.ToBase64String(subscriber.SignSha256Hash(hash)));
                    }
                case "getSigningCert":
                    return ResponseEnvelope(name, Convert.ToBase64String(Current().Certificate.GetEncoded()));
                case "getSigningCertAttr":
                    return ResponseEnvelope(name, Convert.ToBase64String(Current().SigningCertificateDer));
                case "getSigningCertAttrv2":
                    return ResponseEnvelope(name, Convert.ToBase64String(Current().SigningCertificateV2Der));
                case "getSignerIdentifier":
                    return ResponseEnvelope(name, Convert.ToBase64String(Current().SignerIdentifierDer));
                case "getDigestAlg":
                    Current();
                    return ResponseEnvelope(name, "SHA-256");
                default:
                    throw new SoapFaultException("soap:Client", "Unknown operation: " + name);
            }
        }

        private Subscriber Find(string phoneNumber)
        {
            string normalised = NormalisePhone(phoneNumber);
            lock (stateLock)
            {
                if (normalised != null && subscribers.TryGetValue(normalised, out Subscriber subscriber))
                    return subscriber;
            }
            throw new SoapFaultException("soap:Client", "UNKNOWN_CLIENT: " + phoneNumber + " is not a mobile signature subscriber.");
        }

        private Subscriber Current()
        {
            lock (stateLock)
            {
                if (lastInitialised == null)
                    throw new SoapFaultException("soap:Client", "NOT_INITIALISED: call setCertificateInitials first.");
                return lastInitialised;
            }
        }

        private static string NormalisePhone(string phoneNumber)
        {
            if (phoneNumber == null) return null;
            string digits = new string(phoneNumber.Where(char.IsDigit).ToArray());
            if (digits.Length == 12 && digits.StartsWith("90")) digits = digits.Substring(2);
            if (digits.Length == 11 && digits.StartsWith("0")) digits = digits.Substring(1);
            return digits;
        }

        private static string Param(XmlElement operation, string name)
        {
            if (operation == null) return null;
            foreach (XmlElement child in operation.ChildNodes.OfType<XmlElement>())
            {
                if (child.LocalName == name) return child.InnerText;
            }
            return null;
        }

        private static string ResponseEnvelope(string operation, string result)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<soap:Envelope xmlns:soap=\"").Append(SoapNamespace).Append("\"><soap:Body>");
            sb.Append('<').Append(operation).Append("Response xmlns=\"").Append(ServiceNamespace).Append('"');
            if (result == null)
            {
                sb.Append("/>");
            }
            else
            {
                sb.Append("><").Append(operation).Append("Result>").Append(SecurityElement.Escape(result))
                  .Append("</").Append(operation).Append("Result></").Append(operation).Append("Response>");
            }
            sb.Append("</soap:Body></soap:Envelope>");
            return sb.ToString();
        }

        private static string FaultEnvelope(string code, string message)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body><soap:Fault>"
                + "<faultcode>" + code + "</faultcode>"
                + "<faultstring>" + SecurityElement.Escape(message) + "</faultstring>"
                + "</soap:Fault></soap:Body></soap:Envelope>";
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
            response.Close();
        }

        public static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            using (var server = new MobileSignatureServer(prefix))
            {
                server.Start();
                Console.WriteLine("Mobile signature service stand-in listening on " + server.Prefix + " (subscriber " + KnownPhoneNumber + ")");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }

        private sealed class SoapFaultException : Exception
        {
            public string FaultCode { get; }

            public SoapFaultException(string faultCode, string message) : base(message)
            {
                FaultCode = faultCode;
            }
        }

        /// <summary>The subscriber's phone: its software key and certificate, plus the DER values the service hands out.</summary>
        private sealed class Subscriber
        {
            public X509Certificate Certificate { get; private set; }
            public AsymmetricKeyParameter PrivateKey { get; private set; }
            public byte[] SigningCertificateDer { get; private set; }
            public byte[] SigningCertificateV2Der { get; private set; }
            public byte[] SignerIdentifierDer { get; private set; }

            public static Subscriber Load(string p12Path, string password)
            {
                var store = new Pkcs12StoreBuilder().Build();
                using (var stream = File.OpenRead(p12Path))
                    store.Load(stream, password.ToCharArray());

                string alias = store.Aliases.FirstOrDefault(a => store.IsKeyEntry(a))
                    ?? throw new InvalidOperationException("No private key in " + p12Path);

                X509Certificate cert = store.GetCertificate(alias).Certificate;
                X509CertificateStructure certStructure = cert.CertificateStructure;
                byte[] certDer = cert.GetEncoded();

                var issuerSerial = new IssuerSerial(
                    new GeneralNames(new GeneralName(cert.IssuerDN)),
                    new DerInteger(cert.SerialNumber));

                var essCertId = new EssCertID(DigestUtilities.CalculateDigest("SHA-1", certDer), issuerSerial);
                var essCertIdV2 = new EssCertIDv2(
                    new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256),
                    DigestUtilities.CalculateDigest("SHA-256", certDer),
                    issuerSerial);

                return new Subscriber
                {
                    Certificate = cert,
                    PrivateKey = store.GetKey(alias).Key,
                    SigningCertificateDer = new SigningCertificate(essCertId).GetEncoded(Asn1Encodable.Der),
                    SigningCertificateV2Der = new SigningCertificateV2(new[] { essCertIdV2 }).GetEncoded(Asn1Encodable.Der),
                    SignerIdentifierDer = new SignerIdentifier(new IssuerAndSerialNumber(certStructure)).GetEncoded(Asn1Encodable.Der),
                };
            }

            /// <summary>RSA PKCS#1 v1.5 over DigestInfo(SHA-256, hash): the same bytes as SHA256withRSA over the original data.</summary>
            public byte[] SignSha256Hash(byte[] hash)
            {
                byte[] digestInfo = new DigestInfo(
                    new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance), hash).GetEncoded(Asn1Encodable.Der);
                var rsa = new Pkcs1Encoding(new RsaBlindedEngine());
                rsa.Init(true, PrivateKey);
                return rsa.ProcessBlock(digestInfo, 0, digestInfo.Length);
            }
        }
    }
}
