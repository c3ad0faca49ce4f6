/*
 * Signs every eligible file in a server directory into a target directory on a background thread,
 * and lets clients poll the outcome by operation key. Start checks the request values, selects
 * files by Option and registers a Progress under the key before starting the thread. The thread
 * signs PDFs as PAdES or writes CAdES signatures for the other files, updates that Progress's
 * counters and appends to a log in the temp folder. Progress keeps a static map from key to
 * instance, which GetResult and GetFailedFiles serialize to JSON.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace VelriTia.Host.Models
{
    public class RequestModelSignPadesBulk : RequestModelSign
    {
        public RequestModelSignPadesBulk(HttpListenerRequest req)
            : base(req)
        {
        }

        /// <summary>
        /// Used only to build the fallback timestamp URL in Start.
        /// </summary>
        public string Token
        {
            get
            {
                return GetValue("token");
            }
        }

        public string Source
        {
            get
            {
                return GetValue("source");
            }
        }

        public string Target
        {
            get
            {
                return GetValue("target");
            }
        }

        /// <summary>
        /// Each read builds a new DirectoryInfo from the current request value, and a blank or
        /// missing source throws ArgumentNullException.
        /// </summary>
        public DirectoryInfo SourceDir
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Source))
                {
                    throw new ArgumentNullException("source");
                }

                return new DirectoryInfo(Source);
            }
        }

        public DirectoryInfo TargetDir
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Target))
                {
                    throw new ArgumentNullException("target");
                }

                return new DirectoryInfo(Target);
            }
        }

        public bool AddTimestamp
        {
            get
            {
                // Blank or missing means false; otherwise bool.TryParse decides. "True" and
                // "false" are accepted, but "1" or "yes" throw ArgumentException. Override and
                // IsPAdESXlong follow the same rule.
                var v = GetValue("addTimestamp");
                if (string.IsNullOrWhiteSpace(v))
                {
                    return false;
                }

                bool result = false;
                if (!bool.TryParse(v, out result))
                {
                    throw new ArgumentException("addTimestamp için gönderilen değer geçerli değil. true yada false bekleniyor.", "addTimestamp");
                }

                return result;
            }
        }

        public string TimestampUrl
        {
            get
            {
                return GetValue("timestampUrl");
            }
        }

        public bool Override
        {
            get
            {
                var v = GetValue("override");
                if (string.IsNullOrWhiteSpace(v))
                {
                    return false;
                }

                bool result = false;
                if (!bool.TryParse(v, out result))
                {
                    throw new ArgumentException("override için gönderilen değer geçerli değil. true yada false bekleniyor.", "override");
                }

                return result;
            }
        }

        public bool IsPAdESXlong
        {
            get
            {
                var v = GetValue("isPadesxlong");
                if (string.IsNullOrWhiteSpace(v))
                {
                    return false;
                }

                bool result = false;
                if (!bool.TryParse(v, out result))
                {
                    throw new ArgumentException("isPadesxlong için gönderilen değer geçerli değil. true yada false bekleniyor.", "isPadesxlong");
                }

                return result;
            }
        }

        public Options Option
        {
            get
            {
                // Enum.TryParse is case-sensitive here and also accepts numbers. "Both" or "2"
                // give Both, while "both" or a missing value throw. An undefined number such as
                // "7" parses and is rejected later by the default case in Start.
                Options result = Options.AllCAdES;
                if (!Enum.TryParse<Options>(GetValue("option"), out result))
                {
                    throw new ArgumentException($"option için gönderilen değer geçerli değil. {Options.AllCAdES.ToString()}, {Options.OnlyPAdES.ToString()}, {Options.Both.ToString()} değerlerinden biri bekleniyor.");
                }

                return result;
            }
        }

        /// <summary>
        /// An imzalayici folder under the system temp path, created on first use; each operation
        /// key appends to its own log file in it.
        /// </summary>
        protected static DirectoryInfo TempDir
        {
            get
            {
                var result = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "imzalayici"));
                if (!result.Exists)
                {
                    result.Create();
                }

                return result;
            }
        }

        /// <summary>
        /// İşlemi başlatır. Asenkron. Dönen değeri <see cref="RequestHandler.OperationKey"/> değeri ile 'status' servisine sorgulamak gerekir.
        /// </summary>
        public void Start(string operationKey)
        {
            // Validation runs before the thread starts, so these errors reach the caller directly.
            DirectoryInfo sourceDir = SourceDir;
            if (!sourceDir.Exists)
            {
                throw new DirectoryNotFoundException("Kaynak dizin bulunamadı.");
            }

            DirectoryInfo targetDir = TargetDir;
            if (!targetDir.Exists)
            {
                targetDir.Create();
            }

            // The paths are compared as exact FullName strings; by this point a missing target has
            // already been created.
            if (sourceDir.FullName == targetDir.FullName)
            {
                throw new ArgumentException("Kaynak ve hedef dizin aynı olamaz.");
            }

            // LTV data is added only after a timestamp, so IsPAdESXlong requires AddTimestamp.
            if (IsPAdESXlong && !AddTimestamp)
            {
                throw new ArgumentException("PDF uzun dönemli imza atılabilmesi için zaman damgası eklenmelidir.");
            }

            FileInfo[] files = null;
            // For example, with a.pdf and b.txt, OnlyPAdES signs only a.pdf. Both writes a PAdES
            // a.pdf and b.txt.p7s, and AllCAdES writes a.pdf.p7s and b.txt.p7s.
            switch (Option)
            {
                case Options.AllCAdES:
                case Options.Both:
                    files = sourceDir.GetFiles();
                    break;
                case Options.OnlyPAdES:
                    files = sourceDir.GetFiles("*.pdf");
                    break;
                default:
                    throw new ArgumentException("option değeri tanımsız.");
            }

            // After this check TotalFileCount is at least one.
            if (files.Length == 0)
            {
                throw new FileNotFoundException("Kaynak dizinde kriterlere uygun imzalanacak dosya bulunamadı.");
            }

            // Creating the Progress registers it under operationKey and throws if that key is
            // already in use, before any thread exists.
            var progress = new Progress(operationKey)
            {
                TotalFileCount = files.Length,
                IsCompleted = (files.Length == 0)
            };

            // The ?? operator binds more loosely than +, so a null TimestampUrl yields the
            // tsserver app setting followed by "/tsserver?t=" and the Token. The URL is computed
            // once and shared by all files.
            var timestampServerUrl = this.TimestampUrl ?? ConfigurationManager.AppSettings.Get("tsserver") + "/tsserver?t=" + Token;

            // Exceptions thrown after this point never reach the caller; the thread reports
            // through progress and the log, and Start returns as soon as the thread starts.
            var thread = new Thread(() =>
                {
                    // The two blank lines separate this run from earlier runs logged under the
                    // same key.
                    var logFile = Path.Combine(TempDir.FullName, operationKey + ".log");
                    System.IO.File.AppendAllLines(logFile, new string[] {
                        "",
                        "",
                        "İşlem başlatıldı.",
                        $"Tarih: {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}",
                        $"Kaynak: {this.Source}",
                        $"Hedef: {this.Target}"
                    });

                    foreach (var file in files)
                    {
                        // Extension checks ignore case, so X.PDF counts as a PDF and x.P7S counts
                        // as CMS.
                        var isPdf = Path.GetExtension(file.Name).ToLower() == ".pdf";
                        var isCms = new string[] { ".cms", ".p7s", ".imz" }.Contains(Path.GetExtension(file.Name).ToLower());

                        // Override, TargetDir and Option reparse request values on every pass.
                        // Without override, a file is skipped if its name exists in the target, or
                        // if name.p7s exists when Option calls for a .p7s. Under Both, b.txt is
                        // skipped for b.txt or b.txt.p7s, but a.pdf only for a.pdf.
                        if (!this.Override)
                        {
                            if (System.IO.File.Exists(Path.Combine(this.TargetDir.FullName, file.Name))
                                || ((this.Option == Options.AllCAdES || (this.Option == Options.Both && !isPdf)) 
                                && System.IO.File.Exists(Path.Combine(this.TargetDir.FullName, file.Name + ".p7s"))))
                            {
                                progress.SkippedFileCount++;
                                System.IO.File.AppendAllLines(logFile, new string[] { $"{file.Name} zaten hedef dizinde mevcut." });
                                continue;
                            }
                        }

                        try
                        {
                            // Under AllCAdES a PDF goes to the CAdES branch and gets a .p7s like
                            // any other file.
                            if (isPdf && (this.Option == Options.OnlyPAdES || this.Option == Options.Both))
                            {
                                using (var stream = System.IO.File.Open(file.FullName, FileMode.Open, FileAccess.Read))
                                {
                                    // Bulk PAdES passes no signed text and no rectangle, and uses
                                    // page 1.
                                    var memStream = TalleZo.PdfSigner.SignPdf(stream, this.TerminalIndex, this.CertificateSerialNumber, this.Password, false, null, 1);

                                    if (this.AddTimestamp)
                                    {
                                        iTextSharp.text.pdf.security.TSAClientBouncyCastle tsaClient = new iTextSharp.text.pdf.security.TSAClientBouncyCastle(timestampServerUrl, null, null, 4096, "SHA256");
                                        // The timestamp and then the LTV data are applied in
                                        // memory, so the file is written only after every step
                                        // succeeds.
                                        memStream = TalleZo.PdfSigner.AddTimestamp(memStream, tsaClient);

                                        if (this.IsPAdESXlong)
                                        {
                                            memStream = TalleZo.PdfSigner.AddLtv(memStream);
                                        }
                                    }

                                    System.IO.File.WriteAllBytes(Path.Combine(this.TargetDir.FullName, file.Name), memStream.ToArray());
                                }
                            }
                            else
                            {
                                using (var stream = System.IO.File.Open(file.FullName, FileMode.Open, FileAccess.Read))
                                {
                                    var extension = "";
                                    var content = TalleZo.Content.ContentFromStream(stream);
                                    // The CAdES settings reuse the PDF timestamp URL with SHA512
                                    // for the timestamp, sign with SHA256 and turn off certificate
                                    // validation before signing.
                                    var settings = new TalleZo.ESignParams(new TalleZo.SignerPolicy(null), null);
                                    settings.TimeStampServerInfo = new TalleZo.ESignParams.TimestampSettings()
                                    {
                                        HostUrl = timestampServerUrl,
                                        CustomerId = 0,
                                        CustomerPassword = "12345678",
                                        DigestAlgorithm = TalleZo.DigestAlgorithms.SHA512
                                    };
                                    settings.ValidateCertificateBeforeSigning = false;

                                    var signer = new TalleZo.ESigner(content, settings, TalleZo.DigestAlgorithms.SHA256);

                                    byte[] sign = null;
                                    // With AddTimestamp the type is CadesA, otherwise it is the
                                    // enum's default value.
                                    var signatureType = this.AddTimestamp ? TalleZo.ESignatureTypes.CadesA : default(TalleZo.ESignatureTypes);
                                    // Files ending in .cms, .p7s or .imz go to SignSerial and keep
                                    // their own name. Other files are signed with Sign and get
                                    // .p7s appended, so report.docx becomes report.docx.p7s.
                                    if (isCms)
                                    {
                                        sign = signer.SignSerial(this.Password, this.TerminalIndex, this.CertificateSerialNumber, signatureType);
                                    }
                                    else
                                    {
                                        sign = signer.Sign(this.Password, this.TerminalIndex, this.CertificateSerialNumber, true, signatureType);
                                        extension = ".p7s";
                                    }

                                    System.IO.File.WriteAllBytes(Path.Combine(this.TargetDir.FullName, file.Name + extension), sign);
                                }
                            }

                            // The count rises only after the output file has been written.
                            progress.SignedFileCount++;
                            System.IO.File.AppendAllLines(logFile, new string[] { $"{file.Name} imzalandı." });
                        }
                        catch (TalleZo.SmartCardLoginException ex)
                        {
                            System.IO.File.AppendAllLines(logFile, new string[] { "Akıllı kartta oturum açılamadı. PIN hatalı olabilir." });
                            progress.SetException(ex);
                            break; // burada throw programı sonlandırırdı: bu iş parçacığında yakalayan yok
                        }
                        catch (TalleZo.TerminalNotFoundException ex)
                        {
                            System.IO.File.AppendAllLines(logFile, new string[] { $"{this.TerminalIndex} nolu terminal bulunamadı." });
                            progress.SetException(ex);
                            break;
                        }
                        catch (TalleZo.CertificateNotFoundException ex)
                        {
                            System.IO.File.AppendAllLines(logFile, new string[] { $"{this.CertificateSerialNumber} numaralı sertifika bulunamadı." });
                            progress.SetException(ex);
                            break;
                        }
                        catch (Exception ex)
                        {
                            System.IO.File.AppendAllLines(logFile, new string[] { $"{file.Name} dosyası imzalanamadı: {ex.Message}" });
                            progress.FailedFiles[file.Name] = ex.Message;
                            progress.FailedFileCount++;
                        }
                    }

                    System.IO.File.AppendAllLines(logFile, new string[] { $"İşlem tamamlandı. {DateTime.Now:dd.MM.yyyy HH:mm:ss}" });
                    // This is set after the footer, so pollers see completion only once the log is
                    // finished.
                    progress.IsCompleted = true;
                });
            thread.Start();
        }

        /// <summary>
        /// The numeric values matter because Option also accepts "0", "1" or "2".
        /// </summary>
        public enum Options
        {
            AllCAdES = 0,
            OnlyPAdES = 1,
            Both = 2
        }

        /// <summary>
        /// Shared status of one operation: the worker thread writes the counters while GetResult
        /// serializes them. Nothing here removes entries from progresses, so an instance stays for
        /// the life of the process.
        /// </summary>
        public class Progress
        {
            /// <summary>
            /// {
            ///     { "filename.txt", "hata sebebi yada detayı"}
            /// }
            /// </summary>
            [ScriptIgnore()]
            public Dictionary<string, string> FailedFiles { get; set; } = new Dictionary<string, string>();

            private string operationKey;

            public Progress(string operationKey)
            {
                if (operationKey == null)
                {
                    throw new ArgumentNullException(operationKey);
                }

                // Duplicate keys are rejected, so each operation key can be used only once per
                // process.
                if (progresses.ContainsKey(operationKey))
                {
                    throw new Exception("Bu anahtar değeri ile oluşturulmuş bir işlem zaten var.");
                }

                this.operationKey = operationKey;
                progresses[operationKey] = this;
            }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public int TotalFileCount { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public int SignedFileCount { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public int SkippedFileCount { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public int FailedFileCount { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public bool IsCompleted { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public string ExceptionName { get; set; }

            [Obfuscation(Exclude = false, Feature = "-rename")]
            public string ExceptionDetails { get; set; }

            /// <summary>
            /// Keeps only the exception type name and message, and a later call overwrites both.
            /// </summary>
            public void SetException(Exception ex)
            {
                this.ExceptionName = ex.GetType().Name;
                this.ExceptionDetails = ex.Message;
            }

            /// <summary>
            /// Returns null for an unknown key; otherwise it returns FailedFiles as a JSON object
            /// mapping file name to error message. ScriptIgnore keeps that map out of GetResult.
            /// </summary>
            public static string GetFailedFiles(string operationKey)
            {
                if (!progresses.ContainsKey(operationKey))
                {
                    return null;
                }

                var progress = progresses[operationKey];

                var jsonSerializer = new JavaScriptSerializer();
                jsonSerializer.RegisterConverters(new JavaScriptConverter[] {
                        new EnumConverter ()}
                );

                // The regex turns JavaScriptSerializer date strings into plain quoted
                // milliseconds, so "\/Date(123)\/" becomes "123".
                return Regex.Replace(jsonSerializer.Serialize(progress.FailedFiles), @"\""\\/Date\((-?\d+)\)\\/\""", "\"$1\"");
            }

            public static string GetResult(string operationKey)
            {
                if (!progresses.ContainsKey(operationKey))
                {
                    return null;
                }

                var progress = progresses[operationKey];

                var jsonSerializer = new JavaScriptSerializer();
                jsonSerializer.RegisterConverters(new JavaScriptConverter[] {
                        new EnumConverter ()}
                );

                // Applies the same date rewriting; the JSON holds the counters, the completion
                // flag and the exception fields.
                return Regex.Replace(jsonSerializer.Serialize(progress), @"\""\\/Date\((-?\d+)\)\\/\""", "\"$1\"");
            }

            /// <summary>
            /// Keyed by operation key and shared by every request in the process.
            /// </summary>
            private static Dictionary<string, Progress> progresses = new Dictionary<string, Progress>();
        }
    }
}
