// Shim of the iTextSharp 5 members that iTextSharp.LGPLv2.Core (the 4.1.6 port) lacks: the 5.x timestamp
// client (ITSAClient, TSAClientBouncyCastle), what PadesValidator reads of PdfPKCS7, and PdfArray.AsLongArray.
// The work is handed on to iTextSharp.LGPLv2.Core and BouncyCastle.
using System;
using System.IO;
using System.Linq;
using System.Net;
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

    /// <summary>Hands a 5.x ITSAClient to the 4.1.6 signing code, which passes the bytes to be stamped.</summary>
    public class TsaClientAdapter : iTextSharp.text.pdf.ITsaClient
    {
        private readonly ITSAClient client;
        public TsaClientAdapter(ITSAClient client) { this.client = client; }
        public int GetTokenSizeEstimate() => client.GetTokenSizeEstimate();
        public byte[] GetTimeStampToken(PdfPkcs7 caller, byte[] imprint)
        {
            var digest = client.GetMessageDigest();
            digest.BlockUpdate(imprint, 0, imprint.Length);
            return client.GetTimeStampToken(DigestUtilities.DoFinal(digest));
        }
    }

    /// <summary>What PadesValidator reads of a PDF signature, over the 4.1.6 PdfPkcs7.</summary>
    public class PdfPKCS7
    {
        private readonly PdfPkcs7 pkcs7;
        private PdfPKCS7(PdfPkcs7 pkcs7) { this.pkcs7 = pkcs7; }

        public static implicit operator PdfPKCS7(PdfPkcs7 pkcs7) => pkcs7 == null ? null : new PdfPKCS7(pkcs7);

        public string DigestAlgorithmOid => DigestUtilities.GetObjectIdentifier(pkcs7.GetHashAlgorithm()).Id;

        /// <summary>True for a document timestamp (a signature that is itself an RFC 3161 token).</summary>
        public bool IsTsp { get; internal set; }

        public Org.BouncyCastle.X509.X509Certificate[] Certificates => pkcs7.Certificates;
    }

    public static class PdfArrayExtensions
    {
        public static long[] AsLongArray(this PdfArray array) =>
            array.ArrayList.Select(x => ((PdfNumber)x).LongValue).ToArray();
    }
}
