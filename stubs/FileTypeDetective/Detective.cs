// Stand-in for the FileTypeDetective package, written from this program's calls: Detective.GetFileType(Stream) -> FileType { Mime, Extension }.
using System.IO;

namespace FileTypeDetective
{
    public class FileType
    {
        public FileType(string mime, string extension)
        {
            Mime = mime;
            Extension = extension;
        }

        public string Mime { get; }
        public string Extension { get; } // without the dot, e.g. "pdf"
    }

    public static class Detective
    {
        // Leading bytes -> type; first match wins.
        static readonly (byte[] Magic, FileType Type)[] Signatures =
        {
            (new byte[] { 0x25, 0x50, 0x44, 0x46 }, new FileType("application/pdf", "pdf")),                  // %PDF
            (new byte[] { 0x50, 0x4B, 0x03, 0x04 }, new FileType("application/zip", "zip")),                  // PK..
            (new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, new FileType("image/png", "png")),
            (new byte[] { 0xFF, 0xD8, 0xFF }, new FileType("image/jpeg", "jpg")),
            (new byte[] { 0x47, 0x49, 0x46, 0x38 }, new FileType("image/gif", "gif")),                        // GIF8
            (new byte[] { 0xEF, 0xBB, 0xBF, 0x3C, 0x3F, 0x78, 0x6D, 0x6C }, new FileType("text/xml", "xml")), // BOM <?xml
            (new byte[] { 0x3C, 0x3F, 0x78, 0x6D, 0x6C }, new FileType("text/xml", "xml")),                   // <?xml
            (new byte[] { 0x7B, 0x5C, 0x72, 0x74, 0x66 }, new FileType("application/rtf", "rtf")),            // {\rtf
            (new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, new FileType("application/msword", "doc")), // OLE (doc/xls)
            (new byte[] { 0x1F, 0x8B }, new FileType("application/gzip", "gz")),
            (new byte[] { 0x49, 0x49, 0x2A, 0x00 }, new FileType("image/tiff", "tif")),                       // II*.
            (new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, new FileType("image/tiff", "tif")),                       // MM.*
            (new byte[] { 0x42, 0x4D }, new FileType("image/bmp", "bmp")),                                    // BM
        };

        // Null when the stream is empty or the type is unknown.
        public static FileType GetFileType(Stream stream)
        {
            if (stream == null) return null;
            if (stream.CanSeek) stream.Position = 0;
            var head = new byte[8];
            int read = 0, n;
            while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0) read += n;
            if (stream.CanSeek) stream.Position = 0;

            foreach (var (magic, type) in Signatures)
            {
                if (read < magic.Length) continue;
                int i = 0;
                while (i < magic.Length && head[i] == magic[i]) i++;
                if (i == magic.Length) return type;
            }
            return null;
        }
    }
}
