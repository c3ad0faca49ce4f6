/*
 * Extracts the original content from a signed file that subclasses assign to File after the base
 * constructor has parsed the request. GetExtractedContent reads the whole file and unwraps it with
 * SignedContent. The name properties infer the inner file's name, extension and MIME type from the
 * outer file name, falling back to sniffing the extracted bytes. The results are cached in private
 * fields.
 */
using FileTypeDetective;
using TalleZo;
using System;
using System.IO;
using System.Net;
using System.Web;

namespace VelriTia.Host.Models
{
    public abstract class RequestModelExtract : RequestModel
    {
        private string _innerFileName;
        private string _innerExtension;
        private string _extractMimeType;

        public RequestModelExtract(HttpListenerRequest req) : base(req, false)
        {
        }

        public IFile File { get; protected set; }

        public byte[] GetExtractedContent()
        {
            byte[] fileContent = null;
            // The length cast limits input to int range, and the BinaryReader disposes the source
            // stream.
            using (var sourceStream = File.GetStream())
            using (BinaryReader sr = new BinaryReader(sourceStream))
                fileContent = sr.ReadBytes((int)sourceStream.Length);

            var signedContent = new SignedContent(fileContent);

            return signedContent.GetContent();
        }

        public ResponseTypes ResponseType
        {
            get
            {
                var str = GetValue("responseType") ?? GetValue("returnType");
                ResponseTypes val = ResponseTypes.Binary;

                if (string.IsNullOrWhiteSpace(str)) return val;

                // Parsing ignores case, so json and JSON both select Json; a missing value
                // defaults to Binary.
                if (!Enum.TryParse<ResponseTypes>(str, true, out val))
                    throw new ArgumentException($"´{str}`, geçerli bir [responseType] değeri değil. {ResponseTypes.Binary} veya {ResponseTypes.Json} değerlerinden biri geçilmeli.");

                return val;
            }
        }

        public string ExtractFileName
        {
            get
            {
                if (_innerFileName == null)
                {
                    // Drops the signature file's own extension: report.pdf.p7s becomes report.pdf
                    // with the extension pdf, while report.p7s becomes report with no extension.
                    var fileName = Path.GetFileNameWithoutExtension(File.FileName);
                    var extension = Path.GetExtension(fileName)?.Trim('.');
                    if (string.IsNullOrWhiteSpace(extension))
                    {
                        // Without an inner extension the content is extracted and sniffed; if
                        // detection fails, the name keeps no extension and the MIME type is left
                        // to the later mapping.
                        var detective = Detective.GetFileType(new MemoryStream(GetExtractedContent()));
                        if (detective != null)
                        {
                            fileName = $"{fileName}.{detective.Extension}";
                            _extractMimeType = detective.Mime;
                        }
                    }
                    else if (extension.IndexOf('(') > -1)
                    {
                        // Handles copy suffixes: report.pdf (1) gives the extension "pdf (1)",
                        // which is cut at the parenthesis to yield report.pdf.
                        fileName = Path.GetFileNameWithoutExtension(fileName) + "." + extension.Substring(0, extension.IndexOf('(')).Trim();
                    }
                    _innerFileName = fileName;
                }
                return _innerFileName;
            }
        }
        public string ExtractExtension
        {
            get
            {
                if (_innerExtension == null)
                {
                    // Caches an empty string when no extension was found, so the check above does
                    // not recompute it.
                    _innerExtension = Path.GetExtension(ExtractFileName).Trim('.');
                }
                return _innerExtension;
            }
        }

        public string ExtractMimeType
        {
            get
            {
                // Read first on purpose: computing the name may set _extractMimeType from content
                // sniffing, which must take precedence over the name-based mapping below.
                var fileName = ExtractFileName;

                if (_extractMimeType == null)
                {
                    _extractMimeType = MimeMapping.GetMimeMapping(fileName);
                }
                return _extractMimeType;
            }
        }
    }
}
