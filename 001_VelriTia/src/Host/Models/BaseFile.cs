/*
 * Abstract file source tied to a RequestModel; subclasses supply the file name and a readable
 * stream, both taken from that request's values.
 */
using System.IO;

namespace VelriTia.Host.Models
{
    public abstract class BaseFile : IFile
    {
        public abstract string FileName { get; }
        public abstract Stream GetStream();

        protected RequestModel requestModel;
        public BaseFile(RequestModel requestModel)
        {
            this.requestModel = requestModel;
        }
    }
}
