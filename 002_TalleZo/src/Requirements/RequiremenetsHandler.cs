/*
 * Writes minimal XML configuration files into AppSettings.WorkingDirectory, where the signature
 * library reads them. Each RequirementFile subclass supplies only a file name, and the base class
 * joins it to the working directory. SetRequirements creates the directory first and then writes
 * each file, skipping files that already exist unless overwrite is true.
 */
using System.IO;

namespace TalleZo.Requirements
{
    /// <summary>
    /// İmza kütüphanesinin okuduğu dosyaları çalışma dizinine yazar.
    /// </summary>
    public static class RequiremenetsHandler
    {
        /// <summary>
        /// Yapılandırma dosyalarını yazar. overwrite false ise var olan dosyalara dokunmaz. Lisans
        /// dosyası yazılmaz.
        /// </summary>
        public static void SetRequirements(bool overwrite = false)
        {
            // Does nothing if the directory already exists. It must run before the writes, because
            // WriteAllText does not create missing folders.
            Directory.CreateDirectory(AppSettings.WorkingDirectory);
            Write(new ConfigFile(), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<signature-config />\n", overwrite);
            Write(new XmlSignatureConfigFile(), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<xml-signature-config />\n", overwrite);
        }

        private static void Write(RequirementFile file, string content, bool overwrite)
        {
            // With the default overwrite of false, a file that is already there is left as it is,
            // so repeated calls keep any edits made to it.
            if (overwrite || !File.Exists(file.FileFullName))
            {
                File.WriteAllText(file.FileFullName, content);
            }
        }
    }
}

namespace TalleZo
{
    public abstract class RequirementFile
    {
        protected abstract string FileName { get; }

        public string FileFullName
        {
            // Worked out on every read, so it follows the current value of
            // AppSettings.WorkingDirectory.
            get { return Path.Combine(AppSettings.WorkingDirectory, FileName); }
        }
    }

    public class ConfigFile : RequirementFile
    {
        protected override string FileName => "esya-signature-config.xml";
    }

    public class XmlSignatureConfigFile : RequirementFile
    {
        protected override string FileName => "xmlsignature-config.xml";
    }

    public class LicenceFile : RequirementFile
    {
        protected override string FileName => "lisans.xml";
    }
}
