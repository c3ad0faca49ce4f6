/*
 * Reads signing-related settings from the application's appSettings section and fills in built-in
 * defaults when a key is missing or empty. Every property reads the configuration again on each
 * access, so nothing is cached. TimeStamp turns the ts.host, ts.user, ts.pass and ts.digalg keys
 * into three timestamp client objects, one for each consuming library. Each of the three uses a
 * fixed default server and fixed credentials whenever ts.host is absent. PDFSigner supplies the
 * location text for PDF signatures.
 */
using System;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using System.Configuration;
using tr.gov.tubitak.uekae.esya.api.signature.config;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using iTextSharp.text.pdf.security;

namespace TalleZo
{
    public static class AppSettings
    {
        /// <summary>
        /// Parametre ile tanımlanmadığı zaman geçici dosyalar varsayılan olarak buraya yazılıyor.
        /// </summary>
        public static string WorkingDirectory
        {
            get
            {
                var localPath = ConfigurationSettings.AppSettings.Get("TalleZo.WorkingDirectory");
                // Get returns null for an absent key, so both a missing and a blank value fall
                // back to the current user's local application data folder.
                if (string.IsNullOrEmpty(localPath))
                    localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return localPath;
            }

        }

        public static class TimeStamp
        {
            /// <summary>
            /// Imzada varsa aktif olarak kullanılacak olan zaman damgası yapılandırması
            /// Eğer config te hiç birşey verilmemiş ise default olarak aşağıdaki ayarları kullanır.
            /// </summary>
            /// <returns></returns>
            public static TimestampConfig GetTimestampConfig()
            {
                // Host is read once into a local so the emptiness test and the constructor see the
                // same value.
                var host = Host;
                if (string.IsNullOrEmpty(host))
                {
                    return new TimestampConfig("http://ts.e-guven.com", "", "TIMESTAMP_PASSWORD_PLACEHOLDER", DigestAlg.SHA256);
                }
                else
                {
                    DigestAlg digestAlgorithm = null;
                    // DigAlg always yields the hyphen-free form, so the hyphen is put back for
                    // fromName. For example, a configured "sha-384" becomes "SHA384" in DigAlg and
                    // "SHA-384" here. Names without "SHA" pass through unchanged.
                    var digestName = DigAlg.Replace("SHA", "SHA-");
                    try
                    {
                        digestAlgorithm = DigestAlg.fromName(digestName);
                    }
                    catch
                    {
                        // Any name that fromName rejects by throwing falls back to SHA-256 instead
                        // of failing the whole configuration.
                        digestAlgorithm = DigestAlg.SHA256;
                    }

                    return new TimestampConfig(host, User, Pass, digestAlgorithm);
                }
            }

            public static TSSettings GetTSSettings()
            {
                var host = Host;
                if (string.IsNullOrEmpty(host))
                {
                    //Default EGuven ayarlarini donduruyoruz...
                    return new TSSettings("http://ts.e-guven.com", 0, "TIMESTAMP_PASSWORD_PLACEHOLDER", DigestAlg.SHA256);
                }
                else
                {
                    // The user setting must be numeric here. A missing or non-numeric value leaves
                    // user at 0, because TryParse writes 0 on failure: "12" gives 12 and "abc"
                    // gives 0.
                    var user = 0;
                    int.TryParse(User, out user);

                    DigestAlg digestAlgorithm = null;
                    var digestName = DigAlg?.ToUpper().Replace("SHA", "SHA-");
                    try
                    {
                        digestAlgorithm = DigestAlg.fromName(digestName);
                    }
                    catch
                    {
                        digestAlgorithm = DigestAlg.SHA256;
                    }

                    return new TSSettings(host, user, Pass, digestAlgorithm);
                }


            }

            /// <summary>
            /// iText has Bouncy castle class
            /// </summary>
            /// <returns></returns>
            public static TSAClientBouncyCastle GetBouncyTimestampConfig()
            {
                var host = Host;
                if (string.IsNullOrEmpty(host))
                {
                    return new TSAClientBouncyCastle("http://ts.e-guven.com", "", "TIMESTAMP_PASSWORD_PLACEHOLDER", 4096, "SHA256");
                }
                else
                {
                    // Unlike the other two builders, this one passes the digest name as DigAlg
                    // returns it, hyphen-free, such as "SHA256". The 4096 is the token size
                    // estimate argument of iText's client.
                    return new TSAClientBouncyCastle(host, User, Pass, 4096, DigAlg);
                }
            }

            public static string Host
            {
                get
                {
                    // Returns null when the key is absent, which the three builders treat as a
                    // signal to use their defaults.
                    return System.Configuration.ConfigurationSettings.AppSettings.Get("ts.host");
                }
            }

            public static string User
            {
                get
                {
                    return System.Configuration.ConfigurationSettings.AppSettings.Get("ts.user");
                }
            }

            public static string Pass
            {
                get
                {
                    return System.Configuration.ConfigurationSettings.AppSettings.Get("ts.pass");
                }
            }

            public static string DigAlg
            {
                get
                {
                    // A missing key defaults to "SHA256". The value is upper-cased and any "SHA-"
                    // is collapsed, so "sha-512" and "SHA512" both give "SHA512".
                    var digAlg = ConfigurationSettings.AppSettings.Get("ts.digalg") ?? "SHA256";
                    return digAlg.ToUpper().Replace("SHA-", "SHA");
                }
            }
        }

        public static class PDFSigner
        {
            public static string SignLocation
            {
                get
                {
                    var signLocation = ConfigurationSettings.AppSettings.Get("TalleZo.SignLocation");
                    // A missing or empty value falls back to a fixed location string.
                    if (string.IsNullOrEmpty(signLocation))
                        signLocation = "GalveVo.com";

                    return signLocation;
                }
            }
        }

    }
}
