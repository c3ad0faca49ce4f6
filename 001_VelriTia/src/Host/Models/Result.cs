/*
 * Turns handler results into HTTP responses. Result sets the status code and CORS headers, and its
 * subclasses write text, JSON or file bytes. Each ApplyTo sets content headers and length before
 * writing the body, because HttpListenerResponse headers cannot change once output has started.
 */
using System;
using System.Net;
using System.ServiceModel.Security;
using System.Text;
using System.Text.RegularExpressions;
using FileTypeDetective;

namespace VelriTia.Host.Models
{
    public class Result
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public string StatusDescription { get; set; }

        public virtual void ApplyTo(HttpListenerContext ctx)
        {
            ctx.Response.StatusCode = Convert.ToInt32(StatusCode);
            // The request's Origin is echoed back only for allowed origins, or * when the header
            // is absent; the allowed methods header is added to every response.
            if (WebServer.IsAllowedOrigin(ctx.Request))
                ctx.Response.AddHeader("Access-Control-Allow-Origin", ctx.Request.Headers["Origin"] ?? "*");
            ctx.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        }
    }
    public class TextResult : Result
    {
        public TextResult(string text)
        {
            this.Text = text;
        }

        public TextResult(string text, HttpStatusCode statusCode, string statusDescription)
        {
            this.Text = text;
            this.StatusCode = statusCode;
            // A null description falls back to the status name, e.g. NotFound.
            this.StatusDescription = statusDescription ?? statusCode.ToString();
        }

        public string Text { get; set; }

        public override void ApplyTo(HttpListenerContext ctx)
        {
            ctx.Response.ContentEncoding = Encoding.UTF8;
            ctx.Response.ContentType = "text/txt; charset=utf-8";
            var buf = Encoding.UTF8.GetBytes(Text);
            ctx.Response.ContentLength64 = buf.Length;

            base.ApplyTo(ctx);

            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
        }
    }

    public class JsonResult : Result
    {
        public JsonResult(object data)
        {
            this.Data = data;
        }

        public JsonResult(object data, HttpStatusCode statusCode, string statusDescription)
        {
            this.Data = data;
            this.StatusCode = statusCode;
            this.StatusDescription = statusDescription ?? statusCode.ToString();
        }

        public object Data { get; set; }

        public override void ApplyTo(HttpListenerContext ctx)
        {
            var jser = new System.Web.Script.Serialization.JavaScriptSerializer();
            jser.RegisterConverters(new[] { new EnumConverter() });
            string txt = jser.Serialize(Data);
            // JavaScriptSerializer writes dates as "\/Date(0)\/". This regex replaces that with
            // "0", the millisecond count as a quoted string.
            txt = Regex.Replace(txt, @"\""\\/Date\((-?\d+)\)\\/\""", "\"$1\"");

            var buf = Encoding.UTF8.GetBytes(txt);
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.ContentEncoding = Encoding.UTF8;
            ctx.Response.ContentType = "text/json; charset=utf-8";

            base.ApplyTo(ctx);

            // Errors while writing the body are swallowed here, whereas TextResult and FileResult
            // let them propagate.
            try
            {
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
            }
            catch { }
        }
    }

    public class FileResult : Result
    {
        public FileResult(byte[] content, string fileName = null, string contentType = null)
        {
            this.Content = content;
            this.ContentType = contentType;
            this.FileName = fileName;
        }

        public byte[] Content { get; set; }


        protected string _contentType;
        public string ContentType
        {
            get
            {
                // The content type is sniffed from the bytes once and cached. If detection finds
                // no type, the value stays null and detection runs again on the next read.
                if (_contentType == null)
                {
                    var type = Detective.GetFileType(new System.IO.MemoryStream(this.Content));
                    _contentType = type?.Mime;
                }
                return _contentType;
            }
            set
            {
                _contentType = value;
            }
        }

        public string FileName { get; set; }

        public override void ApplyTo(HttpListenerContext ctx)
        {
            base.ApplyTo(ctx);
            ctx.Response.ContentLength64 = Content.Length;
            // The bytes are sent as a download, named content when no file name was given.
            ctx.Response.Headers.Add("content-disposition", $"attachment; filename=\"{FileName ?? "content"}\"");
            ctx.Response.ContentType = ContentType;
            ctx.Response.OutputStream.Write(Content, 0, Content.Length);
        }

    }
}
