/*
 * Validates signed containers read from a path, a byte array or a stream against one library
 * context, created when the validator is built. Every entry point funnels into Validate, which
 * checks the validation licence, reads the container, verifies all its signatures and wraps the
 * outcome. The stream is closed afterwards whether validation succeeds or throws. SetContextData
 * places data in the shared context for all later validations.
 */
using System;
using System.IO;
using tr.gov.tubitak.uekae.esya.api.signature;
using tr.gov.tubitak.uekae.esya.api.signature.config;
using TalleZo.Requirements;

namespace TalleZo
{
    /// <summary>
    /// İmzayı ve imzalı dökümanı doğrulama işlemini üstlenen sınıftır.
    /// </summary>
    public class ESignValidator
    {

        Context _context;

        /// <summary>
        /// Marked obsolete as an error, so any call fails to compile. The constructor uses
        /// ESigner.createContext instead.
        /// </summary>
        [Obsolete("ESigner altındaki createContext() metodunu kullan.", true)]
        internal static Context createContext()
        {
            var workingDirectory = new Uri(AppSettings.WorkingDirectory);

            Context context = new Context(new Uri(workingDirectory.AbsoluteUri));
            context.setConfig(new Config(new ConfigFile().FileFullName));
            return context;
        }

        public ESignValidator()
        {
            _context = ESigner.createContext();
        }

        public void SetContextData(Signable detachedData)
        {
            // Affects every later ValidateFile call on this validator, because the context is
            // shared.
            _context.setData(detachedData);
        }

        public ESignValidateResult ValidateFile(string filePath)
        {
            using (Stream s = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return Validate(s);
            }
        }

        public ESignValidateResult ValidateFile(byte[] fileBytes)
        {
            using (Stream s = new MemoryStream(fileBytes))
            {
                return Validate(s);
            }
        }

        /// <summary>
        /// The caller's stream is closed after validation, whether it succeeds or throws.
        /// </summary>
        public ESignValidateResult ValidateFile(Stream stream)
        {
            try
            {
                return Validate(stream);
            }
            finally
            {
                stream.Close();
            }
        }


        protected virtual ESignValidateResult Validate(Stream stream)
        {
            // The licence check runs first, before any data is read.
            Licence.CheckLicence(Licence.LicenceModules.Validation);
            ESignValidateResult retVal = null;

            try
            {
                retVal = new ESignValidateResult(SignatureFactory.readContainer(stream, _context).verifyAll());
            }
            finally
            {
                stream.Close();
            }
            return retVal;
        }

    }
}
