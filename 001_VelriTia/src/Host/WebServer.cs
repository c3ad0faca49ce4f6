/*
 * Hosts the signer's HTTP API on an HttpListener with one HTTPS prefix per route. Run starts a
 * background loop that accepts each context and handles it on a thread-pool item. The handler
 * checks locality and origin, answers CORS preflights, dispatches to the route's method, and maps
 * exceptions to JSON error results. Stop ends the loop by stopping the listener.
 */
using HttpMultipartParser;
using VelriTia.Host.Models;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Console = System.Console;
using WinFrm = System.Windows.Forms;

namespace VelriTia.Host
{
    public class WebServer
    {
        private const string domain = "localsigner.example";
        private readonly IEnumerable<Route> _routes;
        private readonly HttpListener _listener = new HttpListener();

        public WebServer(int port, IEnumerable<Route> routes)
        {
            if (!HttpListener.IsSupported)
                throw new NotSupportedException(
                    "Needs Windows XP SP2, Server 2003 or later.");

            // Requires at least one route, because each route adds a listener prefix.
            if (routes == null || routes.Count() == 0)
                throw new ArgumentException("routes");

            _routes = routes;
            foreach (var route in routes)
                _listener.Prefixes.Add(string.Format("https://{0}:{1}/{2}{3}", domain, port, route.Path, string.IsNullOrWhiteSpace(route.Path) ? "" : "/"));
            try
            {
                _listener.Start();
            }
            catch (HttpListenerException ex)
            {
                // Error code 32 is rethrown with a message naming the busy port; every other
                // listener error is rethrown unchanged.
                if (ex.ErrorCode == 32)
                    throw new HttpListenerException(ex.ErrorCode, string.Format(
                        "İmzalayıcı uygulamasının çalışacağı {0} portu başka bir uygulama tarafından kullanılıyor. " +
                        "Diğer uygulamayı kapatıp tekrar deneyiniz.", port));
                throw;
            }
        }

        public void Run()
        {
            // The accept loop runs on a pool thread so Run returns immediately.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    while (_listener.IsListening)
                    {
                        // GetContext blocks on the loop thread, and each accepted context is
                        // passed as state to its own work item, so requests are handled
                        // concurrently.
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            var urlParts = ctx.Request.RawUrl.Trim('/');
                            // Cuts off the query string: /sign?x=1 trims to sign?x=1, the ? is at
                            // index 4, and the path becomes sign.
                            var index = urlParts.IndexOf('?');
                            if (index < 0) index = urlParts.Length;
                            var path = urlParts.Substring(0, index);

                            // Route paths must equal the extracted path exactly, including case.
                            var route = _routes.Where(x => x.Path == path).FirstOrDefault();
                            Result result = null;

                            // Requests that are not local, or whose Origin is not allowed, get 403
                            // before any route runs.
                            if (!ctx.Request.IsLocal || !IsAllowedOrigin(ctx.Request))
                            {
                                result = new JsonResult(new { Status = 403, msg = "Sadece yerel erişim sağlanabilir.." }, HttpStatusCode.Forbidden, "Yetki yok.");
                            }
                            else
                            {

                                // Only a preflight naming one of these methods is answered here;
                                // other OPTIONS requests fall through to normal routing.
                                if (ctx.Request.HttpMethod == "OPTIONS"
                                    && new[] { "OPTIONS", "POST", "GET", "PUT" }.Contains(ctx.Request.Headers.Get("Access-Control-Request-Method")))
                                {
                                    ctx.Response.AddHeader("Access-Control-Allow-Headers", "*");
                                    result = new TextResult("", HttpStatusCode.NoContent, "");
                                }

                                else if (route == null)
                                {
                                    result = new JsonResult(new { Status = 400, msg = "Sayfa bulunamadı." }, HttpStatusCode.NotFound, $"´{ctx.Request.RawUrl}` bulunamadı.");
                                }

                                else
                                {
                                    try
                                    {
                                        // The route receives the raw request and builds its own
                                        // RequestModel from it.
                                        result = route.Method.Invoke(ctx.Request);
                                        if (result == null)
                                            throw new Exception($"´{urlParts}` adresine bağlı metod sonuç dönmedi. Lütfen bu sorunu İmzalayıcı geliştiricilerine iletiniz.");
                                    }
                                    catch (Exception ex) when (ex is LicenceException || ex is TalleZo.LicenceException)
                                    {
                                        // Licence failures from either library get Status 1,
                                        // argument errors Status 2, and the rest Status 500 with
                                        // the stack trace; all are sent with HTTP 500.
                                        result = new JsonResult(new { Status = 1, title = ex.GetType().Name, detail = ex.Message, message = ex.Message }, HttpStatusCode.InternalServerError, ex.Message);
                                    }
                                    catch (ArgumentException ex)
                                    {
                                        result = new JsonResult(new { Status = 2, title = ex.GetType().Name, detail = ex.Message, message = ex.Message }, HttpStatusCode.InternalServerError, ex.Message);
                                    }
                                    catch (Exception ex)
                                    {
                                        result = new JsonResult(new { Status = 500, title = ex.GetType().Name, detail = ex.Message, message = ex.Message, stackTrace = ex.StackTrace }, HttpStatusCode.InternalServerError, "Server Error!");
                                    }
                                }
                            }

                            // Every branch above assigns result, so the response is always written
                            // and then closed.
                            result.ApplyTo(ctx);
                            ctx.Response.Close();
                        }, _listener.GetContext());
                    }
                }
                catch { }
            });
        }

        public void Stop()
        {
            // Stop halts listening, which ends the Run loop; Close then releases the listener.
            _listener.Stop();
            _listener.Close();
        }

        public bool IsRunning => _listener.IsListening;

        /// <summary>
        /// Origin başlığı olmayan, localhost'tan gelen ya da lisansın denetlendiği Referer ile aynı alan adından gelen istek.
        /// </summary>
        internal static bool IsAllowedOrigin(HttpListenerRequest req)
        {
            var origin = req.Headers["Origin"];
            // Requests without Origin, as from non-browser local clients, are allowed.
            if (origin == null)
                return true;
            // A malformed Origin is rejected rather than compared.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri uri))
                return false;
            var host = uri.Host.ToLower();
            // Both hosts are lower-cased before comparison; with no Referer, only localhost
            // matches.
            return host == "localhost" || host == req.UrlReferrer?.Host?.ToLower();
        }
    }
}
