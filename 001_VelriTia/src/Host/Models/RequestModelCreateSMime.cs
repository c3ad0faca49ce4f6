/*
 * Builds the same MIME message as its base, then feeds it to RequestModelSignMime with the
 * buffered request body, since the listener stream was already consumed when this model was built.
 */
using System.Net;
using MimeKit;

namespace VelriTia.Host.Models
{
    public class RequestModelCreateSMime : RequestModelCreateMime
    {
        public RequestModelCreateSMime(HttpListenerRequest req) : base(req)
        {
        }

        public override MimeMessage GenerateMime()
        {
            var msg = base.GenerateMime();

            // SMIME sign
            var reqSign = new RequestModelSignMime(request, msg, InputStream);
            reqSign.GetSignedContent();

            return msg;
        }
    }
}
