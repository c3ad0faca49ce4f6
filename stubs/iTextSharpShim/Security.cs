// Shim of the iTextSharp 5 members that iTextSharp.LGPLv2.Core (the 4.1.6 port) lacks: the 5.x timestamp
// client (ITSAClient, TSAClientBouncyCastle), what PadesValidator reads of PdfPKCS7, PdfStamper.MarkUsed and
// PdfArray.AsLongArray.
// The work is handed on to iTextSharp.LGPLv2.Core and BouncyCastle.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using iTextSharp.text.pdf;

namespace iTextSharp.text.pdf.security
{
    /// <summary>The iTextSharp 5 timestamp client: it gets a token for an imprint that its own digest made.</summary>
    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        IDigest GetMessageDigest();
        byte[] GetTimeStampToken(byte[] imprint);
    }

    /// <summary>An RFC 3161 client over HTTP (the credentials, when given, go as HTTP basic authentication).</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string url;
        private readonly string username;
        private readonly string password;
        private readonly int tokenSizeEstimate;
        private readonly string digestAlgorithm;

        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            this.url = url;
            this.username = username;
            this.password = password;
            tokenSizeEstimate = tokSzEstimate;
            this.digestAlgorithm = digestAlgorithm;
        }

        public int GetTokenSizeEstimate() => tokenSizeEstimate;

        public IDigest GetMessageDigest() => DigestUtilities.GetDigest(digestAlgorithm);

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(DigestUtilities.GetObjectIdentifier(digestAlgorithm), imprint, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            var body = request.GetEncoded();
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            if (!string.IsNullOrEmpty(username))
                http.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password));
            http.ContentLength = body.Length;
            using (var s = http.GetRequestStream())
                s.Write(body, 0, body.Length);
            using (var response = http.GetResponse())
            using (var s = response.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                var tsResponse = new TimeStampResponse(ms.ToArray());
                tsResponse.Validate(request);
                if (tsResponse.TimeStampToken == null)
                    throw new IOException("Zaman damgası alınamadı: " + tsResponse.GetStatusString());
                return tsResponse.TimeStampToken.GetEncoded();
            }
        }
    }

    /// <summary>What PadesValidator reads of a PDF signature, over the 4.1.6 PdfPkcs7.</summary>
    public class PdfPKCS7
    {
        private readonly PdfPkcs7 pkcs7;
        private readonly TstInfo tstInfo;

        private PdfPKCS7(PdfPkcs7 pkcs7)
        {
            this.pkcs7 = pkcs7;
            // 4.1.6 keeps the encapsulated content of the SignedData (the TSTInfo of a timestamp token) in a
            // private field only.
            var content = (byte[])typeof(PdfPkcs7).GetField("_rsAdata", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pkcs7);
            try { tstInfo = content == null ? null : TstInfo.GetInstance(Asn1Object.FromByteArray(content)); }
            catch (Exception) { }
        }

        public static implicit operator PdfPKCS7(PdfPkcs7 pkcs7) => pkcs7 == null ? null : new PdfPKCS7(pkcs7);

        /// <summary>The digest algorithm over the signed byte ranges: a timestamp's message imprint algorithm.</summary>
        public string DigestAlgorithmOid => IsTsp ? tstInfo.MessageImprint.HashAlgorithm.Algorithm.Id : DigestUtilities.GetObjectIdentifier(pkcs7.GetHashAlgorithm()).Id;

        /// <summary>True for a document timestamp (a signature that is itself an RFC 3161 token).</summary>
        public bool IsTsp => tstInfo != null;

        public Org.BouncyCastle.X509.X509Certificate[] Certificates => pkcs7.Certificates;
    }

    public static class PdfStamperExtensions
    {
        /// <summary>Marks a changed object of the read document for writing in append mode (4.1.6 keeps this internal).</summary>
        public static void MarkUsed(this PdfStamper stamper, PdfObject obj) =>
            typeof(PdfStamperImp).GetMethod("MarkUsed", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(PdfObject) }, null).Invoke(stamper.Writer, new object[] { obj });
    }

    public static class PdfArrayExtensions
    {
        public static long[] AsLongArray(this PdfArray array) =>
            array.ArrayList.Select(x => ((PdfNumber)x).LongValue).ToArray();
    }
}
