/*
 * Builds a file from the request's content item and keeps its bytes in memory. A multipart part
 * named content wins; otherwise the content form field is decoded as Base64 or UTF-8 text. The
 * constructor fails with ArgumentException when neither exists. Because the bytes are copied once,
 * every GetStream call returns an independent stream over the same data.
 */
using HttpMultipartParser;
using System;
using System.IO;
using System.Text;

namespace VelriTia.Host.Models
{
    public class PostedFile : BaseFile
    {
        private string _fileName;
        private byte[] data;
        public PostedFile(RequestModel requestModel) : base(requestModel)
        {
            var file = getFile();

            if (file == null) throw new ArgumentException("İçerik [content] gönderilmedi.");

            _fileName = file.FileName;
            // Copying here detaches the data from the parser's stream, so later reads never depend
            // on its position or lifetime.
            using (var ms = new MemoryStream())
            {
                file.Data.CopyTo(ms);
                data = ms.ToArray();
            }
        }
        public override string FileName => _fileName;

        protected FilePart getFile()
        {
            // For non-multipart bodies GetFile always returns null, so URL-encoded requests always
            // reach the form-field fallback.
            var file = requestModel.GetFile("content");

            if (file == null)
            {
                var content = requestModel.GetValue("content");
                if (content == null)
                    return null;

                // Only the exact string true selects Base64, so True or 1 are read as UTF-8 text;
                // invalid Base64 throws FormatException out of the constructor.
                var ms = new MemoryStream(requestModel.GetValue("isContentBase64") == "true"
                    ? Convert.FromBase64String(content)
                    : Encoding.UTF8.GetBytes(content));
                // Wraps the decoded bytes as a part named content with the file name file, so
                // later code sees both sources alike.
                file = new FilePart("content", "file", ms);
            }

            return file;
        }

        /// <summary>Her seferinde yeni bir akış: doğrulama yolları, ilk akış kapandıktan sonra içeriği yeniden okur.</summary>
        public override Stream GetStream()
        {
            return new MemoryStream(data);
        }
    }
}
