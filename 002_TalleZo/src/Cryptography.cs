/*
 * Offers salted hashing with verification, password-based encryption of strings, random password
 * generation and MD5 digests. ComputeHash appends its salt to the output, so VerifyHash can
 * recover the salt and hash again. GenerateRandomPwd relies on ComputeHash for the hash it hands
 * back. Crypt handles both directions, and EncryptData and DecryptData reach it through
 * CryptForField with one built-in passphrase, so DecryptData reverses EncryptData.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace TalleZo
{
    internal static class Cryptography
    {
        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
        {
            if (saltBytes == null)
            {
                int minSaltSize = 4;
                int maxSaltSize = 8;
                Random random = new Random();
                // Random.Next excludes its upper bound, so the generated salt is 4 to 7 bytes
                // long.
                int saltSize = random.Next(minSaltSize, maxSaltSize);
                saltBytes = new byte[saltSize];
                RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
                rng.GetNonZeroBytes(saltBytes);
            }

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // The hashed input is the UTF-8 text followed directly by the salt bytes.
            byte[] plainTextWithSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];

            for (int i = 0; i < plainTextBytes.Length; i++)
                plainTextWithSaltBytes[i] = plainTextBytes[i];

            for (int i = 0; i < saltBytes.Length; i++)
                plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];
            if (hashAlgorithm == null)
                hashAlgorithm = "";

            HashAlgorithm hash;

            // Names are matched case-insensitively, and a null, unknown or "MD5" name selects MD5.
            // This mapping must stay in step with the size table in VerifyHash.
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

            var hashBytes = hash.ComputeHash(plainTextWithSaltBytes);
            // The output is the hash followed by the salt, base64 encoded. For SHA256 with a
            // 5-byte salt that is 32 + 5 = 37 bytes, or 52 base64 characters.
            byte[] hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];

            for (int i = 0; i < hashBytes.Length; i++)
                hashWithSaltBytes[i] = hashBytes[i];

            for (int i = 0; i < saltBytes.Length; i++)
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];

            return Convert.ToBase64String(hashWithSaltBytes);
        }

        public static bool VerifyHash(string plainText, string hashAlgorithm, string hashValue)
        {
            // Malformed base64 throws FormatException here rather than returning false.
            byte[] hashWithSaltBytes = Convert.FromBase64String(hashValue);
            if (hashAlgorithm == null)
                hashAlgorithm = "";
            int hashSizeInBits, hashSizeInBytes;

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
                    hashSizeInBits = 128;
                    break;
            }

            // Example: SHA256 gives 32 bytes, so a 37-byte stored value yields a 5-byte salt taken
            // from index 32 onward.
            hashSizeInBytes = hashSizeInBits / 8;

            // A value shorter than the hash cannot hold it. A value of exactly hash length yields
            // an empty salt, which ComputeHash then uses as given.
            if (hashWithSaltBytes.Length < hashSizeInBytes)
                return false;

            byte[] saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];

            for (int i = 0; i < saltBytes.Length; i++)
                saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];

            string expectedHashString = ComputeHash(plainText, hashAlgorithm, saltBytes);
            // Hashing again with the recovered salt reproduces the same layout, so comparing the
            // base64 strings compares hash and salt together.
            return (hashValue == expectedHashString);
        }

        internal static string Crypt(string cryptData, string cryptPwd, CryptType cryptType)
        {
            var cryptSaltt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            var pdb = new PasswordDeriveBytes(cryptPwd, cryptSaltt);
            var alg = Rijndael.Create();
            // The key must be taken before the IV, because both come from the same derived byte
            // stream. Swapping these two calls changes both values, and older ciphertext would no
            // longer decrypt. 32 bytes gives a 256-bit key, and 16 bytes matches the 128-bit
            // block.
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);

            try
            {
                using (var transform = cryptType == CryptType.Encrypt ? alg.CreateEncryptor() : alg.CreateDecryptor())
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                        {
                            byte[] passwordBytes = null;
                            switch (cryptType)
                            {
                                case CryptType.Encrypt:
                                    // Plain text is encoded as UTF-16, and the decrypt branch
                                    // decodes with the same encoding.
                                    passwordBytes = Encoding.Unicode.GetBytes(cryptData);
                                    break;
                                case CryptType.Decrypt:
                                    // Spaces are turned back into '+', so a base64 string that
                                    // went through URL form decoding, which maps '+' to a space,
                                    // still decodes.
                                    passwordBytes = Convert.FromBase64String(cryptData.Replace(" ", "+"));
                                    break;
                            }
                            cs.Write(passwordBytes, 0, passwordBytes.Length);
                            // Writes the last, padded block into the memory stream. Reading the
                            // stream before this call would lose the tail of the output.
                            cs.FlushFinalBlock();
                            switch (cryptType)
                            {
                                case CryptType.Encrypt:
                                    return Convert.ToBase64String(ms.ToArray());
                                case CryptType.Decrypt:
                                    return Encoding.Unicode.GetString(ms.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Reached when any step above throws, for example on malformed base64, null data or a
            // failed padding check during decryption. Callers then get null instead of an
            // exception.
            return null;
        }

        public static string GenerateRandomPwd(out string hashedPwd)
        {
            StringBuilder builder = new StringBuilder();

            using (var random = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < 6; i++)
                {
                    // 65 is 'A' and the offset runs from 0 to 25, so each character is an
                    // upper-case letter from A to Z.
                    char ch = Convert.ToChar(65 + NextSecureInt(random, 26));
                    builder.Append(ch);
                }
                // Appends a two-digit number from 10 to 98. A password therefore looks like
                // "qwerty57": six letters then two digits, eight characters in all.
                builder.Append(10 + NextSecureInt(random, 89));
            }

            string password = builder.ToString().ToLower();
            // A null salt makes ComputeHash pick a fresh random one. The result can be checked
            // later with VerifyHash(password, "MD5", hashedPwd).
            hashedPwd = ComputeHash(password, "MD5", null);

            return password;
        }

        private static int NextSecureInt(RandomNumberGenerator rng, int maxExclusive)
        {
            var bytes = new byte[4];
            rng.GetBytes(bytes);
            // Reduces a random 32-bit value to the range 0 to maxExclusive - 1. maxExclusive must
            // be positive, since zero throws DivideByZeroException.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxExclusive);
        }

        private static string CryptForField(string cryptData, CryptType cryptType)
        {
            // Joining a one-element array returns that element, so every call uses the same
            // passphrase.
            var cryptPhrase = String.Join("", new[] { "CRYPT_PASSPHRASE_PLACEHOLDER" });
            return Crypt(cryptData, cryptPhrase, cryptType);
        }

        public enum CryptType
        {
            Encrypt,
            Decrypt
        }

        /// <summary>
        /// Verilen veriyi encrypt eder. Eğer encrypt edilecek veri sayı bile olsa
        /// geri dönen stringi parseInt() kullanarak karşı tarafta parse etmelisiniz.
        /// Default olarak C# Parse() olmalı.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string EncryptData(string data)
        {
            return CryptForField(data, CryptType.Encrypt);
        }

        /// <summary>
        /// Daha önceden encrypt edilmiş olan veriyi tekrar normal haline getirir.
        /// Geri dönüş değeri string'dir.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string DecryptData(string data)
        {
            return CryptForField(data, CryptType.Decrypt);
        }

        public static string Md5(byte[] input)
        {
            // Null input gives null. Otherwise the 16-byte MD5 digest comes back as a 24-character
            // base64 string.
            if (input == null) return null;

            return Convert.ToBase64String(MD5.Create().ComputeHash(input));
        }

        public static string Md5(string input)
        {
            // A null string throws ArgumentNullException from GetBytes instead of returning null
            // like the byte-array overload.
            return Md5(Encoding.UTF8.GetBytes(input));
        }

    }
}
