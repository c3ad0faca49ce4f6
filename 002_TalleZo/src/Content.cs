using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.cmssignature;
using System.Net;
using tr.gov.tubitak.uekae.esya.api.crypto.util;

namespace TalleZo
{
    /// <summary>
    /// Holds the ISignable that signers and digest calculations read from.
    /// </summary>
    public class Content
    {

        /// <summary>
        /// For subclasses only. SignableContent stays null until the subclass assigns it.
        /// </summary>
        protected Content() { }

        public Content(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            this.SignableContent = new SignableByteArray(bytes);


        }

        /// <summary>
        /// The FileInfo is not checked for null or for file existence at this point.
        /// </summary>
        public Content(FileInfo _file)
        {
            this.SignableContent = new SignableFile(_file);
        }

        public ISignable SignableContent
        {
            get;
            set;
        }

        public byte[] GetDigest(DigestAlgorithms algorithm = DigestAlgorithms.SHA256)
        {
            // A null algorithm object is reported as an ArgumentException that names the enum
            // value.
            var digestAlg = extensions.GetDigestAlgorithmObject(algorithm);
            if (digestAlg == null)
                throw new ArgumentException("´" + algorithm.ToString() + "` algoritması bulunamadı.");
            // For ContentFileDigest, the stored digest bytes are returned no matter which
            // algorithm is requested.
            return this.SignableContent.getMessageDigest(digestAlg);

        }

        public byte[] GetData() {
            return this.SignableContent.getContentData();
        }
        
        /// <summary>
        /// İlgili Url den içerik oluşturur.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static Content CreateFromUrl(string url)
        {
            byte[] urlContents = null;
            // The whole response is buffered in memory. Network and HTTP errors propagate from
            // WebClient.
            using (var _webClient = new WebClient())
            {
                urlContents = _webClient.DownloadData(url);
            }
            return new Content(urlContents);
        }

        /// <summary>
        /// İlgili fiziksel dosyayı içeri alır.
        /// </summary>
        /// <param name="filePath">Dosyanın Bulunduğu Patch</param>
        /// <returns></returns>
        public static Content CreateFromFilePath(string filePath)
        {
            return new Content(new FileInfo(filePath));
        }

        /// <summary>
        /// Base64 String'den Content nesnesi oluşturur.
        /// </summary>
        /// <param name="base64string"></param>
        /// <returns>Content</returns>
        public static Content ContentFromBase64String(string base64string)
        {
            if (base64string == null)
                throw new ArgumentNullException(nameof(base64string));

            // Malformed Base64 throws a FormatException from Convert.
            return new Content(Convert.FromBase64String(base64string));
        }

        /// <summary>
        /// String içerikten Content nesnesi oluşturur.
        /// </summary>
        /// <param name="content"></param>
        /// <returns>Content</returns>
        public static Content ContentFromString(string content)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));
            
            // Encoded as UTF-8 without a BOM, so digests match only the UTF-8 bytes of the text.
            return new Content(Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// Byte Array verilere sahip Content nesnesini oluşturan method.
        /// </summary>
        /// <param name="content">Byte Array veriler</param>
        /// <returns>Content</returns>
        public static Content ContentFromByteArray(byte[] content)
        {
            // A null array throws ArgumentNullException from the byte[] constructor.
            return new Content(content);
        }

        /// <summary>
        /// Stream'den content oluşturan method.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static Content ContentFromStream(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The stream is read fully into memory and is not disposed here.
                extensions.CopyTo(stream, ms);
                return new Content(ms.ToArray());
            }
        }

        /// <summary>
        /// The result holds only a digest, so any access to the content data throws.
        /// </summary>
        public static ContentFileDigest ContentFromDigest(byte[] digest)
        {
            return new ContentFileDigest(digest);
        }


        /// <summary>
        /// Base64 String formatındaki digest ten Content Nesnesi oluşturur.
        /// </summary>
        /// <param name="digest"></param>
        /// <returns></returns>
        public static ContentFileDigest ContentFromDigest(string digest)
        {
            // The digest is expected as Base64. Malformed input throws a FormatException.
            return new ContentFileDigest(Convert.FromBase64String(digest));
        }

    }
}
