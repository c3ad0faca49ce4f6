/*
 * Extracts from a signed file on disk named by the request's filename value.
 */
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelExtractLocalFile : RequestModelExtract
    {
        public RequestModelExtractLocalFile(HttpListenerRequest req) : base(req)
        {
            File = new LocalFile(this);
        }
    }
}
