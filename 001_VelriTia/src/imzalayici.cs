/*
 * Salts and hashes text, verifies such hashes, encrypts and decrypts strings under a password,
 * converts enums for JavaScriptSerializer and parses licence keys. ComputeHash stores its salt
 * after the digest, and VerifyHash splits that salt back out by the digest length of the named
 * algorithm, so the two methods must agree on algorithm names and sizes. EncryptData and
 * DecryptData pass a password built from constant parts into Crypt. Licence uses DecryptData to
 * turn a key into a "host|date|modules" string, parses it once in its constructor and later
 * compares it with a host name in Check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;


namespace VelriTia
{
    public static class Cryptography
    {
        /// <summary>
        /// Belirtilen düz metin girdisiyle, isteğe bağlı olarak sağlanan tuz değeri için hash değerini hesaplamak üzere kullanılır.
        /// </summary>
        /// <param name="plainText">Hash değerini hesaplanacak düz metin (plaintext) girdisi.</param>
        /// <param name="hashAlgorithm">Kullanılacak algoritma. MD5, SHA1, SHA256, SHA384, SHA512 değerlerinden birini alabilir. EMPTY VEYA NULL verildiğinde MD5 çağrılır.</param>
        /// <param name="saltBytes">Hash değeriyle birlikte kullanılacak 'Tuz' bilgisi. NULL gönderilirse otomatik olarak hesaplanır.</param>
        /// <returns>Encoded(base64) SaltBytes</returns>
        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
        {
            // eğer tuz belirtilmemişse tuz değeri otomatik hesaplanır.
            if (saltBytes == null)
            {
                const int minSaltSize = 4;
                const int maxSaltSize = 8;
                // Random.Next excludes its upper bound, so a generated salt is 4 to 7 bytes long,
                // and GetNonZeroBytes fills it with bytes that are never zero. An empty (non-null)
                // array skips this block and hashes with no salt.
                saltBytes = new byte[new Random().Next(minSaltSize, maxSaltSize)];
                using (var random = new RNGCryptoServiceProvider())
                    random.GetNonZeroBytes(saltBytes);
            }

            // pasolu kritpolama için metin byte'a çevrilir.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // byte'ları birleştirirken tampon alan açılır.
            byte[] plainTextWithSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];

            // birleştirmek için önce pasolu kripto girdisi, daha sonra tuz yazılır.
            for (int i = 0; i < plainTextBytes.Length; i++)
            {
                plainTextWithSaltBytes[i] = plainTextBytes[i];
            }
            for (int i = 0; i < saltBytes.Length; i++)
            {
                plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];
            }

            // A null name becomes "" so that ToUpper does not throw and the default branch picks
            // MD5; matching ignores case.
            if (hashAlgorithm == null)
            {
                hashAlgorithm = "";
            }

            HashAlgorithm hash;

            // Kullanılacak hash algoritmasına göre hash boyutu belirlenir.
            switch (hashAlgorithm.ToUpper())
            {
                case "SHA1":
                    hash = new SHA1Managed();
                    break;

                case "SHA256":
                    hash = new SHA256Managed();
                    break;

                case "SHA384":
                    hash = new SHA384Managed();
                    break;

                case "SHA512":
                    hash = new SHA512Managed();
                    break;

                default:
                    hash = new MD5CryptoServiceProvider();
                    break;
            }

            // verinin hash'i hesaplanır.
            byte[] hashBytes;
            using (hash)
                hashBytes = hash.ComputeHash(plainTextWithSaltBytes);

            // hashlenmiş verinin ardına tuz eklenir. 
            byte[] hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];
            for (int i = 0; i < hashBytes.Length; i++)
                hashWithSaltBytes[i] = hashBytes[i];
            for (int i = 0; i < saltBytes.Length; i++)
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];

            // result to a base64-encoded string.
            string hashValue = Convert.ToBase64String(hashWithSaltBytes);

            // Each call with a null salt gives a different string for the same text, so results
            // can only be checked through VerifyHash and not by comparing them directly.
            return hashValue;
        }

        /// <summary>
        /// Düz metnin hash değerini verilen hash değeriyle karşılaştırır.
        /// </summary>
        /// <param name="plainText">Doğrulanacak plaintext.</param>
        /// <param name="hashAlgorithm">Kullanılacak algoritma. MD5, SHA1, SHA256, SHA384, and SHA512 değerlerinden birini alabilir. EMPTY VEYA NULL verilirse MD5 algoritması otomatik olarak seçilir.</param>
        /// <param name="hashValue">Hashlenmiş düz metin.</param>
        /// <returns>True veya false dönebilir</returns>
        public static bool VerifyHash(string plainText, string hashAlgorithm, string hashValue)
        {
            // Base64 formulasyonundaki hash değeri byte'a dönüştürülür.
            byte[] hashWithSaltBytes = Convert.FromBase64String(hashValue);

            if (hashAlgorithm == null)
            {
                hashAlgorithm = "";
            }
            int hashSizeInBits;
            // Kullanılacak algoritmaya göre bits boyutunu belirle
            switch (hashAlgorithm.ToUpper())
            {
                case "SHA1":
                    hashSizeInBits = 160;
                    break;

                case "SHA256":
                    hashSizeInBits = 256;
                    break;

                case "SHA384":
                    hashSizeInBits = 384;
                    break;

                case "SHA512":
                    hashSizeInBits = 512;
                    break;

                default:
                    hashSizeInBits = 128; // kullanılan algoritmaya göre değer bulunamamışsa varsayılanlar kullanılır.
                    break;
            }
            // With the default of 128 bits, the digest is 16 bytes. A 20-byte stored value
            // therefore yields a 4-byte salt taken from offsets 16 to 19.
            int hashSizeInBytes = hashSizeInBits / 8;

            // hash değeri beklenen boyuttan kısa ise doğrulama başarısızdır.
            if (hashWithSaltBytes.Length < hashSizeInBytes)
                return false;

            // hash byte'ından SaltBytes'ı okur.
            byte[] saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];
            // When the stored value is exactly the digest length, the salt is an empty array
            // rather than null, so ComputeHash reuses "no salt" instead of generating a new one.
            for (int i = 0; i < saltBytes.Length; i++)
                saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];

            // gönderirilen değeri düz metnin hash sonucuyla ile karşılaştır.
            string expectedHashString = ComputeHash(plainText, hashAlgorithm, saltBytes);

            // eğer hashler eşleşiyorsa doğrulama başarılıdır.
            return (hashValue == expectedHashString);
        }

        //----------------------------------------------------------------	
        // Verilen metni aynı algoritmayı ve pasoloyu kullanarak kodlar/kodu çözer.
        //----------------------------------------------------------------

        /// <summary>
        /// Kripto yöntemi. Kodlama veya kod çözme seçeneği alır
        /// </summary>
        public enum CryptType
        {
            Encrypt,
            Decrypt
        }

        /// <summary>
        /// Aynı algoritmayı kullanarak pasoluya göre kodlar/çözer.
        /// </summary>
        internal static string Crypt(string cryptData, string cryptPwd, Cryptography.CryptType cryptType)
        {
            byte[] SaltByteArr = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            // Key and IV both come from the same derived byte stream, so the order of the two
            // GetBytes calls matters: swapping them, or changing the password or salt, makes data
            // encrypted earlier impossible to decrypt.
            PasswordDeriveBytes secretKey = new PasswordDeriveBytes(cryptPwd, SaltByteArr);

            Rijndael aesAlg = Rijndael.Create();
            // 32 bytes gives a 256-bit key; Rijndael.Create defaults to a 128-bit block, which
            // matches the 16-byte IV.
            aesAlg.Key = secretKey.GetBytes(32);
            aesAlg.IV = secretKey.GetBytes(16);

            try
            {
                // Both directions share all setup; only the transform chosen here, the input
                // decoding and the output encoding differ.
                using (ICryptoTransform ct = (cryptType == CryptType.Encrypt) ?
                           aesAlg.CreateEncryptor() : aesAlg.CreateDecryptor())
                {

                    using (MemoryStream msCrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msCrypt, ct, CryptoStreamMode.Write))
                        {
                            byte[] rawCryptData = null;
                            switch (cryptType)
                            {
                                case (CryptType.Encrypt):
                                    // Plain text is encoded as UTF-16, and the Decrypt branch
                                    // decodes with the same encoding, so both sides must stay
                                    // Encoding.Unicode.
                                    rawCryptData = Encoding.Unicode.GetBytes(cryptData);
                                    break;

                                case (CryptType.Decrypt):
                                    // Spaces are turned back into '+', so a Base64 value whose
                                    // plus signs became spaces, as form or URL decoding does,
                                    // still decodes.
                                    rawCryptData = Convert.FromBase64String(cryptData.Replace(" ", "+"));
                                    break;
                                default:
                                    break;
                            }

                            //uygulama verisi kripto akışına yazılır.
                            csEncrypt.Write(rawCryptData, 0, rawCryptData.Length);
                            // Writes the final padded block into msCrypt; without it, ToArray
                            // below would miss the last block.
                            csEncrypt.FlushFinalBlock();

                            //dönüştürülen veriyi dizeye dönüştürür.
                            switch (cryptType)
                            {
                                case (CryptType.Encrypt):
                                    return Convert.ToBase64String(msCrypt.ToArray());

                                case (CryptType.Decrypt):
                                    return Encoding.Unicode.GetString(msCrypt.ToArray());
                            }
                        }
                    }

                }
            }
            catch (Exception)
            {

            }

            // Any failure, such as a wrong password, bad padding or invalid Base64, is swallowed
            // here and shows up to callers as a null result.
            return null;
        }

        /// <summary>
        /// Returns a lower-case password of six letters followed by a two-digit number. Through the
        /// out parameter it also gives a salted MD5 hash of that password, made by ComputeHash.
        /// </summary>
        public static string GenerateRandomPwd(out string hashedPwd)
        {
            StringBuilder builder = new StringBuilder();
            byte[] randomBytes = new byte[7];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(randomBytes);
            }
            for (int i = 0; i < 6; i++)
            {
                // Each byte modulo 26 picks a letter. For example, bytes 0, 1, 2, 25, 26 and 27
                // give "ABCZAB".
                char ch = (char)('A' + randomBytes[i] % 26);
                builder.Append(ch);
            }
            // Adds a number from 10 to 98, so the password is always 8 characters long. For
            // example, a byte of 100 gives 100 % 89 = 11, then 21, which turns the example into
            // "abczab21".
            builder.Append(10 + randomBytes[6] % 89);

            var pwd = builder.ToString().ToLower();

            // To check this hash later, call VerifyHash with "MD5", or with null or empty, since
            // both of those also select MD5.
            hashedPwd = Cryptography.ComputeHash(pwd, "MD5", null);

            return pwd;
        }

        private static string CryptForField(string cryptData, Cryptography.CryptType cryptType)
        {
            // EncryptData, DecryptData and the Licence key parser all rely on this joined
            // password. Changing any part makes existing encrypted values and licence keys
            // undecryptable.
            string cryptPwd = string.Join("", new string[]
			{
				"<crypt-password-part-1>",
				"<crypt-password-part-2>",
				"<crypt-password-part-3>",
				"<crypt-password-part-4>",
				"<crypt-password-part-5>",
				"<crypt-password-part-6>",
				"<crypt-password-part-7>",
                "<crypt-password-part-8>"
			});
            return Crypt(cryptData, cryptPwd, cryptType);
        }

        public static string EncryptData(string data)
        {
            return CryptForField(data, CryptType.Encrypt);
        }

        public static string DecryptData(string data)
        {
            return CryptForField(data, CryptType.Decrypt);
        }

        /// <summary>
        /// Returns the Base64 form of an unsalted MD5 digest, with no salt appended; null input
        /// returns null.
        /// </summary>
        public static string Md5(byte[] input)
        {
            if (input == null)
            {
                return null;
            }
            MD5 mD = MD5.Create();
            byte[] inArray = mD.ComputeHash(input);
            return Convert.ToBase64String(inArray);
        }

        public static string Md5(string input)
        {
            return Cryptography.Md5(Encoding.UTF8.GetBytes(input));
        }
    }
}

namespace VelriTia
{
    /// <summary>
    /// Turns an enum into a {"Value": number, "Key": name} object. Only the number is read back.
    /// </summary>
    public class EnumConverter : JavaScriptConverter
    {
        //This is just for codes that take this object as generic 
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new List<Type>() { typeof(Enum) };
            }
        }
        //Converts the enum to a dictionary
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            var result = new Dictionary<string, object>();

            if (obj == null)
            {
                return result;
            }

            //Store the value as int
            result["Value"] = Convert.ToInt32(obj);
            //Store the enum name
            result["Key"] = obj.ToString();

            return result;
        }
        //Converts the dictionary back to the enum's numeric value
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            //Only the value is read
            if (dictionary.ContainsKey("Value"))
            {
                // Returns a boxed int rather than a value of the requested enum type, and the type
                // argument is ignored. ToString before int.Parse accepts both a numeric and a
                // string "Value".
                return int.Parse(dictionary["Value"].ToString());
            }

            return null;
        }
    }
}

namespace VelriTia
{
    public class Licence
    {
        /// <summary>
        /// Set only when the key passed to the constructor is non-blank; Check uses this to tell
        /// "no key given" apart from a parsed key.
        /// </summary>
        private string licenceKey;

        public Licence(string key)
        {
            // A blank key leaves every property unset without throwing, and the error is raised
            // later by Check.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            licenceKey = key;

            string checkKey = null;
            try
            {
                checkKey = VelriTia.Cryptography.DecryptData(key);
            }
            catch
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
            if (checkKey == null)
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }

            // The decrypted key must have the form host|date|modules. Parts beyond the third are
            // ignored.
            var parts = checkKey.Split('|');
            if (parts.Length < 3)
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
            Host = parts[0]?.ToLower(new System.Globalization.CultureInfo("en-us"));
            // A host made only of '*' characters is rejected, because once the stars are removed
            // nothing is left to match against.
            if (string.IsNullOrWhiteSpace(Host?.Replace("*", "")))
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
            DateTime lastValidDate = DateTime.MinValue;
            // TryParse without a culture uses the current culture, so the date text must be in a
            // format that culture accepts.
            if (!DateTime.TryParse(parts[1], out lastValidDate))
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
            LastValidDate = lastValidDate;

            try
            {
                // Module names are separated by ';' and parsed with case-sensitive Enum.Parse,
                // which also accepts numeric strings. An empty or unknown entry throws, and
                // duplicate entries are collapsed by Distinct.
                AvailableLicenceModules = parts[2].Split(';').Select(x => (LicenceModules)Enum.Parse(typeof(LicenceModules), x)).Distinct().ToArray();
            }
            catch
            {
                throw new LicenceException("Geçersiz lisans anahtarı.");
            }
        }

        /// <summary>
        /// Checks in a fixed order: null or "localhost" passes even without a key, then a missing
        /// key, then expiry, then the host. The key test has to come before any use of Host,
        /// because Host is null when no key was given.
        /// </summary>
        public void Check(string host)
        {
            if (host == null || host == "localhost")
                return;
            if (string.IsNullOrWhiteSpace(licenceKey))
            {
                throw new LicenceException("Lisans anahtarı [licence] gönderilmedi.");
            }
            // The check compares with today's date, so the licence stays valid through the whole
            // of its last day.
            if (LastValidDate < DateTime.Today)
            {
                throw new LicenceException("Lisans anahtarı süresi dolmuş.");
            }
            // Host was lower-cased in the constructor, but the host argument is compared as given,
            // so callers need to pass it in lower case to match.
            if (Host.StartsWith("*"))
            {
                // For "*abc", every star is removed, leaving "abc", which matches "abc" itself and
                // any host ending in "abc". Without a leading star, only an exact ordinal match
                // passes.
                if (!host.EndsWith(Host.Replace("*", "")))
                {
                    throw new LicenceException("Lisans anahtarı farklı bir alan adına ait.");
                }
            }
            else
            {
                if (Host != host)
                {
                    throw new LicenceException("Lisans anahtarı farklı bir alan adına ait.");
                }
            }
        }

        public string Host { get; private set; }

        public DateTime LastValidDate { get; private set; }

        public LicenceModules[] AvailableLicenceModules { get; private set; }

        /// <summary>
        /// A licence that includes All grants every module, whether or not the module is listed on
        /// its own.
        /// </summary>
        public bool HasModuleLicence(LicenceModules module)
        {
            return AvailableLicenceModules.Contains(LicenceModules.All) || AvailableLicenceModules.Contains(module);
        }

        public enum LicenceModules
        {
            All,
            CAdES,
            PAdES,
            XAdES,
            SMime
        }
    }

    public class LicenceException : Exception
    {
        public LicenceException(string message) : base(message)
        {
        }
    }
}
