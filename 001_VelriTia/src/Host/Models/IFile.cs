/*
 * Exposes a request's file as a file name plus a stream to read.
 */
using System.IO;

namespace VelriTia.Host.Models
{
    public interface IFile
    {
        Stream GetStream();
        string FileName { get; }
    }
}
