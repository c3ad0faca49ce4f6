/*
 * Buffers an HTTP listener request body and exposes its fields by name. The constructor fills
 * InputStream, then Initialize chooses a multipart parser or a URL-encoded collection, and only
 * then runs the licence step. After construction exactly one of parser or formData is set, and
 * GetValue, GetValues and GetFile switch on that. Subclasses read every request parameter through
 * these helpers.
 */
using HttpMultipartParser;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace VelriTia.Host.Models
{
    public class RequestModel
    {
        private bool SkipLicenceCheck;
        public Licence Licence { get; private set; }

        protected HttpListenerRequest request;
        private void CheckLicence(HttpListenerRequest req)
        {
            // The referring page's host, lower-cased, is what the licence is checked against; it
            // is null when there is no Referer.
            var hostname = req?.UrlReferrer?.Host?.ToLower();
            var licenceKey = GetValue("licence") ?? GetValue("license");
            Licence = new Licence(licenceKey);

            // The Licence object is always built, so Licence is available even when the check
            // itself is skipped.
            if (!SkipLicenceCheck)
                Licence.Check(hostname);
        }

        private void Initialize(HttpListenerRequest req, bool skipLicenceCheck)
        {
            this.SkipLicenceCheck = skipLicenceCheck;
            request = req;
            // Any other content type, even with an empty body, is parsed as URL-encoded text.
            if (req.ContentType?.StartsWith("multipart/form-data") ?? false)
            {
                // CopyTo leaves the buffer positioned at its end, and a caller-supplied stream may
                // already have been read, so both paths rewind before parsing.
                InputStream.Position = 0;
                parser = new MultipartFormDataParser(InputStream);
            }
            else
            {
                InputStream.Position = 0;
                var formData = new StreamReader(InputStream).ReadToEnd();
                this.formData = HttpUtility.ParseQueryString(formData);
            }

            // Must run after parsing, because the licence key is read through GetValue, which
            // needs the parser or formData.
            CheckLicence(req);
        }

        protected MemoryStream InputStream = new MemoryStream();
        public RequestModel(HttpListenerRequest req, bool skipLicenceCheck = false)
        {
            // The listener's stream can only be read once; buffering it lets other models re-parse
            // the same body through the second constructor.
            req.InputStream.CopyTo(this.InputStream);
            Initialize(req, skipLicenceCheck);
        }
        public RequestModel(HttpListenerRequest req, MemoryStream inputStream, bool skipLicenceCheck = false)
        {
            this.InputStream = inputStream;
            Initialize(req, skipLicenceCheck);
        }

        private MultipartFormDataParser parser;
        private System.Collections.Specialized.NameValueCollection formData;
        internal string GetValue(string name)
        {
            // Multipart names match ignoring case, and the first duplicate wins.
            var result = parser?.Parameters.Where(x => name.Equals(x.Name, System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            // Form data goes through NameValueCollection.Get, which joins repeated keys with
            // commas and returns null when the key is absent.
            return parser != null
                    ? result?.Data
                    : formData.Get(name);
        }

        internal IEnumerable<string> GetValues(string name)
        {
            // Returns null for a missing key in the form-data case, so callers use
            // null-conditional access.
            return parser != null
                    ? parser.GetParameterValues(name)
                    : formData.GetValues(name);
        }

        internal FilePart GetFile(string name)
        {
            // Uses an exact, case-sensitive name match, and always yields null for non-multipart
            // bodies.
            return parser?.Files?.Where(x => x.Name == name).FirstOrDefault();
        }
    }
}
