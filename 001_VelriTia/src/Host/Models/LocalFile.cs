/*
 * Reads the disk file whose path is the request's filename value. Each GetStream call re-checks
 * the path and loads the whole file into a new in-memory stream.
 */
using System.IO;

namespace VelriTia.Host.Models
{
    public class LocalFile : BaseFile
    {
        public LocalFile(RequestModel requestModel) : base(requestModel) { }
        public override string FileName => requestModel.GetValue("filename");

        public override Stream GetStream()
        {
            if (!File.Exists(FileName))
                throw new FileNotFoundException($"Dosya bulunamadı. ({FileName})");

            return new MemoryStream(File.ReadAllBytes(FileName));
        }
    }
}
