// Stand-in for the ESYA e-signature API (RFC 3161 timestamp client), written from this project's
// callers only. Requests and responses are handled by BouncyCastle's TSP classes.
using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using tr.gov.tubitak.uekae.esya.api.asn.cms;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace tr.gov.tubitak.uekae.esya.api.infra.tsclient
{
    public class TSSettings
    {
        private readonly string hostUrl;
        /// <summary>
        /// The customer number and password are stored, but timestamp() never sends them; the ESYA
        /// client uses them to identify the customer to the timestamp server.
        /// </summary>
        private readonly int customerId;
        private readonly string customerPassword;
        private readonly DigestAlg digestAlg;
        internal int Timeout { get; }

        public TSSettings(string hostUrl, int customerId, string customerPassword, DigestAlg digestAlg)
            : this(hostUrl, customerId, customerPassword, 30000, digestAlg) { }

        public TSSettings(string hostUrl, int customerId, string customerPassword, int timeout, DigestAlg digestAlg)
        {
            this.hostUrl = hostUrl;
            this.customerId = customerId;
            this.customerPassword = customerPassword;
            Timeout = timeout;
            this.digestAlg = digestAlg ?? DigestAlg.SHA256;
        }

        public string getHostUrl() => hostUrl;
        public int getCustomerID() => customerId;
        public string getCustomerPassword() => customerPassword;
        public DigestAlg getDigestAlg() => digestAlg;
    }

    public class ETimeStampResponse
    {
        private readonly TimeStampResponse response;
        internal ETimeStampResponse(TimeStampResponse response) { this.response = response; }

        /// <summary>The timestamp token, a CMS ContentInfo.</summary>
        public EContentInfo getContentInfo() => new EContentInfo(response.TimeStampToken.GetEncoded());
    }

    /// <summary>Asks the timestamp server of its settings for a token over an imprint (a digest).</summary>
    public class TSClient
    {
        private TSSettings settings;

        public void setDefaultSettings(TSSettings aSettings)
        {
            settings = aSettings;
        }

        public ETimeStampResponse timestamp(byte[] imprint)
        {
            if (settings == null || string.IsNullOrEmpty(settings.getHostUrl()))
                throw new ESYAException("Zaman damgası sunucusu adresi verilmedi.");
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(settings.getDigestAlg().Oid, imprint, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            var body = request.GetEncoded();

            var http = (HttpWebRequest)WebRequest.Create(settings.getHostUrl());
            http.Method = "POST";
            http.ContentType = "application/timestamp-query";
            http.Timeout = settings.Timeout;
            http.ContentLength = body.Length;
            using (var s = http.GetRequestStream())
                s.Write(body, 0, body.Length);

            byte[] reply;
            using (var httpResponse = http.GetResponse())
            using (var s = httpResponse.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                reply = ms.ToArray();
            }

            var response = new TimeStampResponse(reply);
            response.Validate(request);
            if (response.TimeStampToken == null)
                throw new ESYAException("Zaman damgası alınamadı: " + response.GetStatusString());
            return new ETimeStampResponse(response);
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.asn.cms
{
    public class EContentInfo
    {
        private readonly byte[] encoded;
        public EContentInfo(byte[] encoded) { this.encoded = encoded; }
        public byte[] getEncoded() => encoded;
    }

    public class ESigningCertificate
    {
        private readonly esya.asn.cms.SigningCertificate value;
        public ESigningCertificate(byte[] der) { value = new esya.asn.cms.SigningCertificate(Org.BouncyCastle.Asn1.Ess.SigningCertificate.GetInstance(Asn1Object.FromByteArray(der))); }
        public esya.asn.cms.SigningCertificate getObject() => value;
    }

    public class ESigningCertificateV2
    {
        private readonly esya.asn.cms.SigningCertificateV2 value;
        public ESigningCertificateV2(byte[] der) { value = new esya.asn.cms.SigningCertificateV2(Org.BouncyCastle.Asn1.Ess.SigningCertificateV2.GetInstance(Asn1Object.FromByteArray(der))); }
        public esya.asn.cms.SigningCertificateV2 getObject() => value;
    }

    public class ESignerIdentifier
    {
        public ESignerIdentifier(byte[] der) { Value = Org.BouncyCastle.Asn1.Cms.SignerIdentifier.GetInstance(Asn1Object.FromByteArray(der)); }
        internal Org.BouncyCastle.Asn1.Cms.SignerIdentifier Value { get; }
    }
}

namespace tr.gov.tubitak.uekae.esya.asn.cms
{
    public class SigningCertificate
    {
        public SigningCertificate(Org.BouncyCastle.Asn1.Ess.SigningCertificate value) { Value = value; }
        public Org.BouncyCastle.Asn1.Ess.SigningCertificate Value { get; }
    }

    public class SigningCertificateV2
    {
        public SigningCertificateV2(Org.BouncyCastle.Asn1.Ess.SigningCertificateV2 value) { Value = value; }
        public Org.BouncyCastle.Asn1.Ess.SigningCertificateV2 Value { get; }
    }
}
