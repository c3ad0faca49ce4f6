/*
 * Serves the local web server's requests for signing, verification, extraction, certificate
 * listing and directory listing. Most handlers build a request model from the HttpListenerRequest,
 * ask it for bytes or a result, and wrap that in a JsonResult, FileResult or TextResult. Signature
 * and extraction bytes go through generateResult, which picks raw binary or Base64 inside JSON
 * from the model's ResponseType. Bulk PAdES signing replies only with a fresh tracker string, and
 * two separate handlers return bulk results as JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using HttpMultipartParser;
using VelriTia.Host.Models;
using TalleZo;
using RequestModelSmartSign = VelriTia.Host.Models.RequestModelSignBase;

namespace VelriTia.Host
{
    public static class Actions
    {
        /// <summary>
        /// Wraps result bytes in the reply shape the caller asked for. With Json the bytes go
        /// Base64-encoded into a File field beside Code 0, and contentType is not used. With any
        /// other ResponseTypes value they become a raw FileResult with contentType, which defaults
        /// to application/cms. For example, the bytes 01 02 03 with Json give File = "AQID".
        /// </summary>
        internal static Result generateResult(byte[] signedContent, ResponseTypes responseType = ResponseTypes.Binary, string contentType = "application/cms")
        {
            if (responseType == ResponseTypes.Json)
            {
                return new JsonResult(new
                {
                    Code = 0,
                    File = Convert.ToBase64String(signedContent)
                });
            }
            else
            {
                return new FileResult(signedContent, contentType: contentType);
            }
        }

        /// <summary>
        /// Projects a terminal and its signing certificates into an anonymous object holding only
        /// the listed fields, so a reply carries those values rather than the whole Terminal. The
        /// certificate Select is deferred, so SignatureCertificates is read when the result is
        /// enumerated, not when this method returns.
        /// </summary>
        internal static object GenerateTerminalData(Terminal terminal)
        {
            return new
            {
                terminal.Index,
                terminal.Name,
                LibName = terminal.LibName,
                Certificates = terminal.SignatureCertificates.Select(c => new
                {
                    c.CertificateSerialNumber,
                    c.Country,
                    c.Email,
                    c.IssuerName,
                    c.IsExpired,
                    c.IsMaliMuhurCertificate,
                    c.OrganizationName,
                    c.OwnerName,
                    c.Serial,
                    c.SlotId,
                    c.ValidAfter,
                    c.ValidBefore,
                })
            };
        }

        public static Result Inspection(HttpListenerRequest request)
        {
            // Asla kaldırılmokacak
            new RequestModel(request, true);
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return new JsonResult(new
            {
                Code = 0,
                Version = new
                {
                    major = version.Major,
                    minor = version.Minor,
                    build = version.Build,
                    revision = version.Revision,
                    text = version.ToString()
                },
                Message = "Erişim başarılı."
            });
        }

        /// <summary>
        /// Lists connected terminals as index, library name and name only. If Terminal.GetTerminals
        /// throws, the reply uses Code 3 and carries the exception's message and stack trace
        /// instead of a list.
        /// </summary>
        public static Result Terminals(HttpListenerRequest request)
        {
            var requestModel = new RequestModel(request, false);
            IEnumerable<Terminal> terminals = null;
            try
            {
                terminals = Terminal.GetTerminals(false);
            }
            catch (Exception ex)
            {
                return new JsonResult(new
                {
                    Code = 3,
                    Message = "Terminallere ulaşılamadı. e-İmza sürücüsü yüklü olmayabilir.",
                    ExceptionMessage = ex.Message,
                    ExceptionStackTrace = ex.StackTrace,
                    Terminals = terminals
                });
            }
            // These member names are lowercase, unlike the PascalCase names GenerateTerminalData
            // emits for the same fields.
            return new JsonResult(new
            {
                Code = 0,
                Message = "Terminaller başarıyla listelendi.",
                Terminals = terminals.Select(t => new { index = t.Index, libName = t.LibName, name = t.Name })
            });
        }

        /// <summary>
        /// Finds the terminal at the request's TerminalIndex and returns it with its certificates.
        /// A missing terminal is reported in the JSON body with Code 400 and the requested index,
        /// rather than thrown as in X509Certificate.
        /// </summary>
        public static Result Certificates(HttpListenerRequest request)
        {
            var requestModel = new RequestModelTerminal(request);
            var terminal = requestModel.Terminal;
            if (terminal is null)
                return new JsonResult(new
                {
                    Code = 400,
                    Message = string.Format("`{0}´ indexinde terminal bulunamadı.", requestModel.TerminalIndex)
                });
            else
                return new JsonResult(new
                {
                    Code = 0,
                    Message = "Terminal bulundu.",
                    Terminal = GenerateTerminalData(terminal)
                });
        }

        /// <summary>
        /// Same lookup as Terminals, but each terminal carries its full certificate list. An empty
        /// list still counts as success: Code stays 0 and only the message changes. The error reply
        /// here leaves out the stack trace.
        /// </summary>
        public static Result TerminalsAndCertificates(HttpListenerRequest request)
        {
            var requestModel = new RequestModel(request, false);
            IEnumerable<Terminal> terminals = null;
            try
            {
                terminals = Terminal.GetTerminals(false);
            }
            catch (Exception ex)
            {
                return new JsonResult(new
                {
                    Code = 3,
                    Message = "Terminallere ulaşılamadı. e-İmza sürücüsü yüklü olmayabilir.",
                    ExceptionMessage = ex.Message,
                    Terminals = terminals
                });
            }
            return new JsonResult(new
            {
                Code = 0,
                Message = terminals.Count() == 0 ? "Bağlı terminal bulunamadı." : "Terminaller başarıyla listelendi.",
                Terminals = terminals.Select(t => GenerateTerminalData(t))
            });
        }

        /// <summary>
        /// Returns the selected certificate itself, either as raw bytes typed application/pkix-cert
        /// or as Base64 in JSON. A missing terminal or certificate throws
        /// ArgumentOutOfRangeException, and the exception is left to whatever invoked the handler.
        /// </summary>
        public static Result X509Certificate(HttpListenerRequest request)
        {
            var requestModel = new RequestModelX509Certificate(request);
            if (requestModel.Terminal == null)
                throw new ArgumentOutOfRangeException("terminal", requestModel.TerminalIndex, "Terminal bulunamadı.");
            if (requestModel.Certificate == null)
                throw new ArgumentOutOfRangeException("certificateNumber", "Sertifika bulunamadı.");
            return generateResult(requestModel.GetX509Certificate(), requestModel.ResponseType, "application/pkix-cert");
        }

        /// <summary>
        /// Parses the request body as multipart form data and returns, for each uploaded file, its
        /// file name, its form field name and its digest in Base64. A body with no files gets Code
        /// 400.
        /// </summary>
        public static Result GetFileDigest(HttpListenerRequest request)
        {
            var parser = new MultipartFormDataParser(request.InputStream);
            if (parser.Files == null || parser.Files.Count == 0)
                return new JsonResult(new { Code = 400, Message = "Digest değerini alacağınız en az bir dosya göndermelisiniz." });
            // Select is deferred, so each file's stream is read and hashed only when Data is
            // enumerated.
            var data = parser.Files.Select(x => new { Name = x.FileName, Parameter = x.Name, Digest = Convert.ToBase64String(Content.ContentFromStream(x.Data).GetDigest()) });
            return new JsonResult(new { Code = 0, Message = "Digest değerleri dönüldü.", Data = data });
        }

        /// <summary>
        /// Signs through the base signing model, since RequestModelSmartSign is an alias for
        /// RequestModelSignBase. The reply is always JSON with only a Base64 SignedContent field,
        /// with no Code. A missing terminal or certificate throws, as in X509Certificate.
        /// </summary>
        public static Result GetSignatureValue(HttpListenerRequest request)
        {
            var requestModel = new RequestModelSmartSign(request);
            if (requestModel.Terminal == null)
                throw new ArgumentOutOfRangeException("terminal", requestModel.TerminalIndex, "Terminal bulunamadı.");
            if (requestModel.Certificate == null)
                throw new ArgumentOutOfRangeException("certificateNumber", "Sertifika bulunamadı.");
            return new JsonResult(new { SignedContent = Convert.ToBase64String(requestModel.GetSignedContent()) });
        }

        /// <summary>
        /// Each CAdES handler builds its own request model, takes the signed bytes from it and
        /// replies through generateResult with the default application/cms type. The handlers
        /// differ only in which model class reads the request.
        /// </summary>
        public static class Cades
        {

            public static Result Sign(HttpListenerRequest request)
            {
                var model = new RequestModelSign(request);
                return generateResult(model.GetSignedContent(), model.ResponseType);
            }

            public static Result SignDigest(HttpListenerRequest request)
            {
                var model = new RequestModelSignDigest(request);
                return generateResult(model.GetSignedContent(), model.ResponseType);
            }

            public static Result SignSerial(HttpListenerRequest request)
            {
                var model = new RequestModelSignSerial(request);
                return generateResult(model.GetSignedContent(), model.ResponseType);
            }

            public static Result SignParallel(HttpListenerRequest request)
            {
                var model = new RequestModelSignParallel(request);
                return generateResult(model.GetSignedContent(), model.ResponseType);
            }
        }

        /// <summary>
        /// Only a FileNotFoundException from GetVerificationResult becomes a Code 1 reply; any
        /// other exception passes up to the caller. On success the reply echoes the input file name
        /// and the extracted name, extension and MIME type next to the verification result.
        /// </summary>
        public static class Verify
        {
            public static Result LocalFile(HttpListenerRequest request)
            {
                var model = new RequestModelVerifyLocalFile(request);
                ESignValidateResult validateResponse = null;
                try
                {
                    validateResponse = model.GetVerificationResult();
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    return new JsonResult(new { Code = 1, Message = "Dosya bulunamadı." + ex.Message });
                }
                return new JsonResult(new
                {
                    Code = 0,
                    Message = "Doğrulama işlemi tamamlandı.",
                    FileName = model.File.FileName,
                    ExtractedFileName = model.ExtractFileName,
                    ExtractedExtension = model.ExtractExtension,
                    ExtractedMimeType = model.ExtractMimeType,
                    VerificationResult = validateResponse
                });
            }

            /// <summary>
            /// Same flow and reply shape as LocalFile; only the request model differs.
            /// </summary>
            public static Result Cades(HttpListenerRequest request)
            {
                var model = new RequestModelVerifyCades(request);
                ESignValidateResult validateResponse = null;
                try
                {
                    validateResponse = model.GetVerificationResult();
                }
                catch (System.IO.FileNotFoundException ex)
                {
                    return new JsonResult(new { Code = 1, Message = "Dosya bulunamadı. " + ex.Message });
                }
                return new JsonResult(new
                {
                    Code = 0,
                    Message = "Doğrulama işlemi tamamlandı.",
                    FileName = model.File.FileName,
                    ExtractedFileName = model.ExtractFileName,
                    ExtractedExtension = model.ExtractExtension,
                    ExtractedMimeType = model.ExtractMimeType,
                    VerificationResult = validateResponse
                });
            }
        }

        /// <summary>
        /// MIME handlers always reply with raw bytes typed application/x-pkcs7-mime, whatever
        /// response type was requested.
        /// </summary>
        public static class Mime
        {
            /// <summary>
            /// The model's MIME object is written into a memory stream, and ToArray copies out
            /// exactly the bytes that were written.
            /// </summary>
            public static Result CreateMime(HttpListenerRequest request)
            {
                var model = new RequestModelCreateMime(request);
                var mime = model.GenerateMime();
                var ms = new System.IO.MemoryStream();
                mime.WriteTo(ms);
                return new FileResult(ms.ToArray(), contentType: "application/x-pkcs7-mime");
            }

            public static Result CreateSMime(HttpListenerRequest request)
            {
                var model = new RequestModelCreateSMime(request);
                var mime = model.GenerateMime();
                var ms = new System.IO.MemoryStream();
                mime.WriteTo(ms);
                return new FileResult(ms.ToArray(), contentType: "application/x-pkcs7-mime");
            }

            /// <summary>
            /// Takes its bytes directly from the model's signed content instead of writing a MIME
            /// object.
            /// </summary>
            public static Result SignMime(HttpListenerRequest request)
            {
                var model = new RequestModelSignMime(request);
                return new FileResult(model.GetSignedContent(), contentType: "application/x-pkcs7-mime");
            }
        }

        public static class Pades
        {
            public static Result Sign(HttpListenerRequest request)
            {
                var model = new RequestModelSignPades(request);
                return generateResult(model.GetSignedContent(), model.ResponseType, "application/pdf");
            }

            public static Result SignUnmerged(HttpListenerRequest request)
            {
                var model = new RequestModelSignPadesUnmerged(request);
                return generateResult(model.GetSignedContent(), model.ResponseType, "application/octet-stream");
            }

            /// <summary>
            /// Starts a bulk job and replies only with its tracker: a new GUID in N format, which
            /// is 32 hex digits with no hyphens. The reply is sent once model.Start returns.
            /// </summary>
            public static Result Bulk(HttpListenerRequest request)
            {
                var model = new RequestModelSignPadesBulk(request);
                string tracker = Guid.NewGuid().ToString("N");
                model.Start(tracker);
                return new JsonResult(new { Tracker = tracker }, System.Net.HttpStatusCode.OK, "OK");
            }

            /// <summary>
            /// The model already returns JSON as a string, so it is sent unchanged as text.
            /// </summary>
            public static Result BulkResult(HttpListenerRequest request)
            {
                var model = new RequestModelSignBulkResult(request);
                return new TextResult(model.GetResultAsJson(), System.Net.HttpStatusCode.OK, "OK");
            }
            /// <summary>
            /// Same as BulkResult, but returns the model's failed-files JSON.
            /// </summary>
            public static Result BulkFailedFilesResult(HttpListenerRequest request)
            {
                var model = new RequestModelSignBulkResult(request);
                return new TextResult(model.GetFailedFilesResultAsJson(), System.Net.HttpStatusCode.OK, "OK");
            }
        }

        public static class Extract
        {
            public static Result Cades(HttpListenerRequest request)
            {
                var model = new RequestModelExtractCades(request);
                return generateResult(model.GetExtractedContent(), model.ResponseType, "application/cms");
            }

            public static Result LocalFile(HttpListenerRequest request)
            {
                var model = new RequestModelExtractLocalFile(request);
                return generateResult(model.GetExtractedContent(), model.ResponseType, "application/cms");
            }
        }

        public static class Xades
        {
            public static Result Sign(HttpListenerRequest request)
            {
                var model = new RequestModelSignXades(request);
                return generateResult(model.GetSignedContent(), model.ResponseType, "text/xml");
            }

            public static Result SignSerial(HttpListenerRequest request)
            {
                var model = new RequestModelSignXadesSerial(request);
                return generateResult(model.GetSignedContent(), model.ResponseType, "text/xml");
            }

            /// <summary>
            /// Reports with a Success flag instead of Code. On success it returns the model's
            /// FileId; otherwise it returns the message of any exception, so no exception leaves
            /// this handler.
            /// </summary>
            public static Result SignXmlRemote(HttpListenerRequest request)
            {
                var model = new RequestModelSignXadesRemote(request);
                try
                {
                    model.SignRemote();
                    return new JsonResult(new
                    {
                        Success = true,
                        FileId = model.FileId
                    });
                }
                catch (Exception ex)
                {
                    return new JsonResult(new
                    {
                        Success = false,
                        Message = ex.Message
                    });
                }
            }

            public static Result SignGuarantee(HttpListenerRequest request)
            {
                var model = new RequestModelSignGuaranteeXades(request);
                return generateResult(model.GetSignedContent(), model.ResponseType, "text/xml");
            }

            public static Result SignGuaranteeSerial(HttpListenerRequest request)
            {
                var model = new RequestModelSignGuaranteeSerialXades(request);
                return generateResult(model.GetSignedContent(), model.ResponseType, "text/xml");
            }
        }

        public static class FileSystem
        {
            /// <summary>
            /// Returns the subdirectories from the model. current stays null when the model has no
            /// CurrentDirectory; otherwise it copies only that directory's Name and FullName.
            /// </summary>
            public static Result SubDirectories(HttpListenerRequest request)
            {
                var model = new RequestModelSubDirectories(request);

                SubDirectoriesResult result = new SubDirectoriesResult();
                result.directories = model.GetSubDirectories();
                if (model.CurrentDirectory != null)
                    result.current = new RequestModelSubDirectories.Dir() { Name = model.CurrentDirectory.Name, FullName = model.CurrentDirectory.FullName };
                return new JsonResult(result);
            }

            /// <summary>
            /// Reply shape for SubDirectories: the listed directory and its children, both as Dir
            /// values.
            /// </summary>
            [Obfuscation(Exclude = false, Feature = "-rename")]
            public class SubDirectoriesResult
            {
                [Obfuscation(Exclude = false, Feature = "-rename")]
                public RequestModelSubDirectories.Dir current { get; set; }
                [Obfuscation(Exclude = false, Feature = "-rename")]
                public RequestModelSubDirectories.Dir[] directories { get; set; }
            }
        }

    }
}
