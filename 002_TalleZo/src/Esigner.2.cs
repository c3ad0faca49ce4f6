/*
 * Converts an existing signature container to another signature type and saves it as a new file,
 * using the context from ESigner.createContext.
 */
using System;
using System.IO;
using System.Linq;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.signature.config;

namespace TalleZo
{
    public class Esigner
    {
        /// <summary>
        /// İmzayı başka bir formata dönüştürür.
        /// </summary>
        /// <param name="source">Dönüştürülecek imza</param>
        /// <param name="format">İmzanın hangi formatta olduğu</param>
        /// <param name="newFilePath">Yeni dosyanın yol bilgisi</param>
        /// <param name="upgradeType">Dönüştürülecek format</param>
        public static void Upgrade(Stream source, SignatureFormats format, string newFilePath, ESignatureTypes upgradeType)
        {
            Context context = ESigner.createContext();
            SignatureContainer sContainer = SignatureFactory.readContainer((SignatureFormat)Enum.Parse(typeof(SignatureFormat), format.ToString()), source, context);
            // Only the first signature from getSignatures is upgraded, while ESigner.Upgrade uses
            // the last one. The upgradeType name must also exist in the library's SignatureType.
            sContainer.getSignatures().FirstOrDefault().upgrade((SignatureType)Enum.Parse(typeof(SignatureType), upgradeType.ToString()));
            // FileMode.CreateNew throws if the file already exists, so an existing file is not
            // overwritten.
            using (FileStream newFile = new FileStream(newFilePath, FileMode.CreateNew))
            {
                sContainer.write(newFile);
            }
        }

        /// <summary>
        /// UpgradeMethodu için gerekli olan context'i oluşturur
        /// </summary>
        [Obsolete("ESigner altındaki createContext() metodunu kullan.", true)]
        private static Context createContext()
        {
            // The Obsolete attribute is set as an error, so any call to this method fails to
            // compile. Unlike ESigner.createContext, it sets no timestamp config.
            try
            {
                Uri uri = new Uri(AppSettings.WorkingDirectory);
                Context context = new Context(new Uri(uri.AbsoluteUri));

                context.setConfig(new Config(new ConfigFile().FileFullName));

                return context;
            }
            catch (Exception ex)
            {
                throw new Exception("Context oluşturulması sırasında hata meydana geldi" + ex);
            }
        }
    }
}
