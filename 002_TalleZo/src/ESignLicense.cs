/*
 * Loads the e-signature library's licence XML from a file, taken from LicenceFile by default or
 * from the caller's path when one is given. Any failure is wrapped in a general Exception whose
 * message carries the original.
 */
using System;
using System.IO;
using tr.gov.tubitak.uekae.esya.api.common.util;
using TalleZo.Requirements;

namespace TalleZo
{
    class ESignLicense
    {
        internal static void SetLicence(string licencePath = null)
        {
            string licenseFullName = new LicenceFile().FileFullName;

            if (!String.IsNullOrEmpty(licencePath))
            {
                licenseFullName = licencePath;
            }

            try
            {
                LicenseUtil.setLicenseXml(new FileStream(licenseFullName, FileMode.Open, FileAccess.Read));
            }
            catch(Exception ex)
            {
                throw new Exception($"Lisans dosyası set edilirken hata -- {ex}");
            }
        }
    }
}
