using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TalleZo.Tests.Support
{
    /// <summary>
    /// Starts the program as Program.Main does behind the licence check: the signing server on 443
    /// with the program's own routes, and the main window on its own UI thread; and the timestamp and
    /// mobile signature stand-ins on loopback.
    /// </summary>
    public sealed class SigningServer : IDisposable
    {
        /// <summary>
        /// Serial and PIN of reader 1's card. The tests also compare this serial against signer
        /// certificates.
        /// </summary>
        public const string Reader1Serial = "4097";
        public const string Reader1Pin = "1234";
        public const string TsaUrl = TimestampServer.TsaServer.DefaultPrefix;

        private readonly TimestampServer.TsaServer tsa = new TimestampServer.TsaServer(TsaUrl);
        private readonly global::MobileSignatureService.MobileSignatureServer mobile = new global::MobileSignatureService.MobileSignatureServer("http://127.0.0.1:8096/");

        internal VelriTia.VelriTiaApplicationContext Context { get; private set; }
        private readonly Thread uiThread;

        public SigningServer()
        {
            // The licence must be in its granted state before the context is built.
            TestLicence.Grant();
            tsa.Start();
            mobile.Start();
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            uiThread = new Thread(() =>
            {
                try
                {
                    Context = new VelriTia.VelriTiaApplicationContext(VelriTia.OpenReasons.Normal);
                    // Puts the context in Program's static VelriTiaApplication property by
                    // reflection, where the program's code reads it.
                    typeof(VelriTia.Program).GetProperty("VelriTiaApplication").SetValue(null, Context);
                    ((VelriTia.MainForm)Context.ImzalayiciForm).CheckWebServerStatus();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                // The constructor is released whether start-up worked or not. The message loop
                // runs only on success.
                ready.Set();
                if (failure == null)
                    Application.Run(Context);
            });
            // Windows Forms requires a single-threaded apartment. The thread is a background
            // thread so it does not keep the test process alive.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
            // If the thread does not signal within 60 seconds, failure stays null and the
            // constructor returns without an exception.
            ready.Wait(TimeSpan.FromSeconds(60));
            if (failure != null)
                throw failure;
        }

        public void Dispose()
        {
            Context?.ws?.Stop();
            tsa.Dispose();
            mobile.Dispose();
        }

        /// <summary>Posts multipart/form-data to a route, as a page on this machine does.</summary>
        public Response Post(string route, IDictionary<string, string> fields, IDictionary<string, byte[]> files = null, string referer = null, params (string name, string value)[] repeated)
        {
            // A fresh GUID keeps the boundary from appearing in any field or file content.
            var boundary = "----test" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            void write(string s) { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
            foreach (var field in fields ?? new Dictionary<string, string>())
                write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{field.Key}\"\r\n\r\n{field.Value}\r\n");
            foreach (var field in repeated)
                write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{field.name}\"\r\n\r\n{field.value}\r\n");
            foreach (var file in files ?? new Dictionary<string, byte[]>())
            {
                // A file key "field|name" gives the part name and the file name. A key without "|"
                // uses itself for both.
                var name = file.Key.Split('|');
                write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name[0]}\"; filename=\"{(name.Length > 1 ? name[1] : name[0])}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                body.Write(file.Value, 0, file.Value.Length);
                write("\r\n");
            }
            // The closing boundary ends with "--". It is written even when there are no parts.
            write($"--{boundary}--\r\n");

            // The route is appended to the loopback HTTPS root, and the Host header names the site
            // the server answers for.
            var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1/" + route);
            request.Host = "localsigner.example";
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Timeout = 120000;
            request.KeepAlive = false;
            if (referer != null)
                request.Referer = referer;
            var bytes = body.ToArray();
            request.ContentLength = bytes.Length;
            using (var s = request.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            HttpWebResponse response;
            // A non-2xx status raises WebException. Its response is used so callers can still
            // check the status and body.
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                return new Response((int)response.StatusCode, response.ContentType, ms.ToArray());
            }
        }

        /// <summary>The fields that pick reader 1's card.</summary>
        public static Dictionary<string, string> Card(params string[] more)
        {
            var fields = new Dictionary<string, string> { ["terminal"] = "0", ["certificateNumber"] = Reader1Serial, ["password"] = Reader1Pin };
            // Extra arguments are name and value pairs that add or override fields. A trailing
            // unpaired name is ignored.
            for (int i = 0; i + 1 < more.Length; i += 2)
                fields[more[i]] = more[i + 1];
            return fields;
        }
    }

    public class Response
    {
        public Response(int status, string contentType, byte[] body) { Status = status; ContentType = contentType; Body = body; }
        public int Status { get; }
        public string ContentType { get; }
        public byte[] Body { get; }
        public string Text => Encoding.UTF8.GetString(Body);
        /// <summary>
        /// Deserialized on each access, with no length limit. Objects come back as dictionaries and
        /// arrays as object[].
        /// </summary>
        public dynamic Json => new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(Text);
    }

    /// <summary>
    /// Every class marked [Collection("server")] shares the one SigningServer.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<SigningServer> { }
}
