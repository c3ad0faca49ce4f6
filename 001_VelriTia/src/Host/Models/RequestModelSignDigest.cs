/*
 * Signs a client-supplied digest instead of file content by overriding getUnsignedContent; all
 * other signing options still come from RequestModelSign.
 */
using TalleZo;
using System;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignDigest : RequestModelSign
    {

        public RequestModelSignDigest(HttpListenerRequest req) : base(req)
        {

        }

        protected override Content getUnsignedContent()
        {
            return TalleZo.Content.ContentFromDigest(GetValue("digest"));
        }

        public override byte[] GetSignedContent()
        {
            // A digest carries no content to embed, so includeContent=true is refused before any
            // signing starts.
            if (IncludeContent)
                throw new ArgumentException("Digest imzalanırken içerik dahil edilemez. [IncludeContent] boş veya false geçilmeli.");

            return base.GetSignedContent();
        }
    }
}
