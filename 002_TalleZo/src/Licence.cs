/*
 * Holds the process-wide current licence and gates the signing code on it. SetLicence decrypts and
 * parses a key into a title, a last valid date and a module list. CheckLicence requires a current
 * licence, rejects an expired one, and, when a module is named, rejects a licence that does not
 * cover it.
 */
using System;
using System.Linq;

namespace TalleZo
{
    public class Licence
    {
        string licenceKey;

        /// <summary>
        /// One static instance is shared by the whole process. A failed SetLicence throws before
        /// this is assigned, so any previous licence stays in place.
        /// </summary>
        internal static Licence CurrentLicence { get; private set; }

        public static void SetLicence(string licenceKey)
        {
            if (string.IsNullOrEmpty(licenceKey))
            {
                throw new LicenceException("Lisans anahtarı geçilmedi");
            }
            CurrentLicence = new Licence(licenceKey);
        }

        internal static void CheckLicence(LicenceModules? module = null)
        {
            if (CurrentLicence == null)
            {
                throw new LicenceException("Lisans anahtarı belirtilmedi.");
            }
            CurrentLicence.Check();
            if (module != null)
            {
                if (!CurrentLicence.HasModuleLicence((LicenceModules)module))
                {
                    throw new LicenceException("Lisansınız bu modülü kapsamıyor.");
                }
            }
        }

        /// <summary>
        /// Module names in the key are parsed against these members, either by name or by numeric
        /// value. All covers every module.
        /// </summary>
        internal enum LicenceModules
        {
            All = 0,
            CAdES = 1,
            PAdES = 2,
            XAdES = 3,
            Validation = 4
        }

        internal Licence(string key)
        {
            // An empty key leaves licenceKey null, so Check later rejects this instance.
            if (string.IsNullOrEmpty(key)) return;
            licenceKey = key;

            //Decrypt
            string decryptedLicenceKey = null;
            try
            {
                // Any decryption failure becomes the same generic invalid-key LicenceException.
                decryptedLicenceKey = Cryptography.DecryptData(key);
            }
            catch
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }

            //Split
            string[] splitted = decryptedLicenceKey.Split(new char[] { '|' });
            // The decrypted text needs at least four '|'-separated fields: title, last valid date,
            // module list and a type marker in field 3. Any extra fields are ignored.
            if (splitted.Length < 4)
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }

            //Check licence type
            if (splitted[3] != "TalleZo") //it must be from TalleZo
            {
                throw new LicenceException("Geçersiz lisans tipi.");
            }

            //0: title
            Title = splitted[0]?.ToLower(new System.Globalization.CultureInfo("en-us"));
            // The title is lower-cased with en-US rules so the result does not depend on the
            // machine's culture. A title that is empty or made only of '*' characters is rejected.
            if (string.IsNullOrEmpty(Title?.Replace("*", "")))
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
            //1: last valid date
            DateTime dtLastValidDate = DateTime.MinValue;
            // The date is parsed with the current culture's rules.
            if(!DateTime.TryParse(splitted[1], out dtLastValidDate))
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
            LastValidDate = dtLastValidDate;

            //2: available module list
            try
            {
                // Modules are separated by ';', so "CAdES;PAdES" gives CAdES and PAdES. Distinct
                // drops duplicates, and an unknown or empty item makes Enum.Parse throw, which
                // becomes an invalid-key error.
                AvailableLicenceModules = splitted[2].Split(new char[] { ';' }).
                    Select(x => (LicenceModules)Enum.Parse(typeof(LicenceModules), x)).Distinct().ToArray();
            }
            catch
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
        }

        internal void Check()
        {
            // The expiry check compares against today's date at midnight, so a licence whose last
            // valid date is today still passes.
            if (string.IsNullOrEmpty(licenceKey))
            {
                throw new LicenceException("Lisans anahtarı [licence] gönderilmedi.");
            }
            //Check date
            if (LastValidDate < DateTime.Today)
            {
                throw new LicenceException("Lisans anahtarı süresi dolmuş.");
            }
        }

        internal string Title { get; private set; }
        internal DateTime LastValidDate { get; private set; }
        internal LicenceModules[] AvailableLicenceModules { get; private set; }
        internal bool HasModuleLicence(LicenceModules module)
        {
            // Listing All grants every module; a key with only All passes CheckLicence(CAdES).
            return AvailableLicenceModules.Contains(LicenceModules.All) || AvailableLicenceModules.Contains(module);
        }
    }

    /// <summary>
    /// Carries only a message and no inner exception.
    /// </summary>
    public class LicenceException : Exception
    {
        public LicenceException(string message) : base(message) { }
    }
}
