/*
 * Internal helpers: a chunked stream copy, and a mapping from the DigestAlgorithms enum to the
 * library's DigestAlg.
 */
using System.IO;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace TalleZo
{
    internal static class extensions
    {
        internal static void CopyTo(this Stream input, MemoryStream output)
        {
            byte[] buffer = new byte[16 * 1024];
            int read;
            // Copies 16 KiB at a time from the current position until Read returns 0. Neither
            // stream is rewound.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Gets the digest algorithm object.
        /// </summary>
        /// <param name="digestAlg">The digest alg.</param>
        /// <returns></returns>
        internal static DigestAlg GetDigestAlgorithmObject(DigestAlgorithms digestAlg)
        {
            var alg = digestAlg.ToString();

            // A name like SHA256 becomes SHA-256. Names of four characters or fewer, such as SHA1,
            // stay as they are.
            if (alg.StartsWith("SHA") && alg.Length > 4)
            {
                alg = "SHA-" + alg.Substring(3);
            }

            return DigestAlg.fromName(alg);
        }

    }
}
