/*
 * Returns the raw DER bytes of the selected signature certificate and lets the client choose
 * binary or JSON output.
 */
using System;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelX509Certificate : RequestModelCertificate
    {
        public RequestModelX509Certificate(HttpListenerRequest req) : base(req) { }

        public ResponseTypes ResponseType
        {
            get
            {
                // responseType takes priority over returnType, and an empty value means Binary.
                // Parsing ignores case, so json and Json both work, while an unknown value such as
                // xml throws.
                string rt = GetValue("responseType") ?? GetValue("returnType");
                ResponseTypes responseType = ResponseTypes.Binary;
                if (string.IsNullOrWhiteSpace(rt))
                    return ResponseTypes.Binary;
                if (!Enum.TryParse<ResponseTypes>(rt, true, out responseType))
                    throw new ArgumentException($"´{rt}`, geçerli bir [responseType] değeri değil. {ResponseTypes.Binary} veya {ResponseTypes.Json} değerlerinden biri geçilmeli.");
                return responseType;
            }
        }

        public byte[] GetX509Certificate()
        {
            var cert = this.Certificate.SignatureCertificate.asX509Certificate2();
            return cert.GetRawCertData();
        }
    }
}
