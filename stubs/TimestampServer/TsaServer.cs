// Stand-in for an RFC 3161 timestamp server (test TSA, loopback only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace TimestampServer
{
    public sealed class TsaServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:8095/";
        public const string PolicyOid = "1.3.6.1.4.1.99999.1";

        private static readonly IList<string> AcceptedAlgorithms = new List<string>
        {
            TspAlgorithms.Sha1, TspAlgorithms.Sha256, TspAlgorithms.Sha384, TspAlgorithms.Sha512,
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly TimeStampTokenGenerator _tokenGen;
        private readonly object _genLock = new object();
        private long _serial = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        private Thread _acceptThread;
        private volatile bool _running;

        public string Prefix { get; }

        public TsaServer(string prefix)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _listener.Prefixes.Add(Prefix);

            string p12Path = Path.Combine(Path.GetDirectoryName(typeof(TsaServer).Assembly.Location), "tsa.p12");
            if (!File.Exists(p12Path)) // e.g. shadow-copied test assemblies
                p12Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tsa.p12");
            var store = new Pkcs12StoreBuilder().Build();
            using (var fs = File.OpenRead(p12Path))
                store.Load(fs, "tsa".ToCharArray());
            string alias = store.Aliases.First(store.IsKeyEntry);
            AsymmetricKeyParameter key = store.GetKey(alias).Key;
            X509Certificate cert = store.GetCertificate(alias).Certificate;

            // SHA-256 digest with an RSA key => SHA256withRSA; adds the ESS signingCertificateV2 attribute.
            _tokenGen = new TimeStampTokenGenerator(key, cert, TspAlgorithms.Sha256, PolicyOid);
            _tokenGen.SetCertificates(CollectionUtilities.CreateStore(new[] { cert })); // sent only if certReq
        }

        public void Start()
        {
            _listener.Start();
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TsaServer accept" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        public void Dispose() => Stop();

        private void AcceptLoop()
        {
            while (_running)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { if (_running) continue; return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                if (ctx.Request.HttpMethod != "POST")
                {
                    Reply(ctx, 405, "text/plain", System.Text.Encoding.ASCII.GetBytes("POST a TimeStampReq\n"));
                    return;
                }
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    // The request's Content-Type is not checked, so any POST body that parses as a
                    // TimeStampReq is answered. RFC 3161's HTTP transport labels such requests
                    // application/timestamp-query.
                    ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                TimeStampRequest req;
                try { req = new TimeStampRequest(body); }
                catch (Exception)
                {
                    Reply(ctx, 400, "text/plain", System.Text.Encoding.ASCII.GetBytes("malformed TimeStampReq\n"));
                    return;
                }
                TimeStampResponse resp;
                lock (_genLock)
                {
                    // BC's response generator accumulates status strings across calls: use a fresh one each time.
                    var responder = new TimeStampResponseGenerator(_tokenGen, AcceptedAlgorithms);
                    var serial = BigInteger.ValueOf(Interlocked.Increment(ref _serial));
                    try { resp = responder.Generate(req, serial, DateTime.UtcNow); }
                    catch (Exception e)
                    {
                        resp = responder.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.SystemFailure, e.Message);
                    }
                }
                Reply(ctx, 200, "application/timestamp-reply", resp.GetEncoded());
            }
            catch (ObjectDisposedException) { } // e.g. Mono already answered 411 / client went away
            catch (Exception e)
            {
                Console.Error.WriteLine("TsaServer: " + e.Message);
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] data)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            var server = new TsaServer(prefix);
            server.Start();
            Console.WriteLine("RFC 3161 test TSA listening on " + server.Prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
