/*
 * Extracts from signed content posted as the request's content part or field.
 */
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelExtractCades : RequestModelExtract
    {
        public RequestModelExtractCades(HttpListenerRequest req) : base(req)
        {
            File = new PostedFile(this);
        }
    }
}
