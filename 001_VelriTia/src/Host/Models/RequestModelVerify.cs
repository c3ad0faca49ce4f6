/*
 * Validates an electronic signature file. The base method reads the stream from File, which each
 * subclass sets in its constructor: a local file or a posted upload. ESignValidator then checks
 * that stream.
 */
using HttpMultipartParser;
using VelriTia.Host;
using TalleZo;
using System.IO;
using System.Net;

namespace VelriTia.Host.Models
{
    public abstract class RequestModelVerify : RequestModelExtract
    {
        public RequestModelVerify(HttpListenerRequest req) : base(req) { }

        public virtual ESignValidateResult GetVerificationResult()
        {
            ESignValidateResult result = null;
            ESignValidator validator = new ESignValidator();
            var stream = File.GetStream();
            try
            {
                result = validator.ValidateFile(stream);
            }
            finally
            {
                stream.Close();
                stream.Dispose();
            }
            return result;
        }
    }

    public class RequestModelVerifyLocalFile : RequestModelVerify
    {
        public RequestModelVerifyLocalFile(HttpListenerRequest req) : base(req)
        {
            this.File = new LocalFile(this);
        }
    }

    public class RequestModelVerifyCades : RequestModelVerify
    {
        public RequestModelVerifyCades(HttpListenerRequest req) : base(req)
        {
            this.File = new PostedFile(this);
        }
    }
}
