using System.Collections.Generic;
using System.Linq;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;

namespace TalleZo
{
    /// <summary>
    /// Kart okuyucu (terminal) ve içindeki kartın imza sertifikaları.
    /// </summary>
    public class Terminal
    {
        private Terminal(long index, string name)
        {
            Index = index;
            Name = name;
            SmartCard = new SmartCard(name);
            LibName = SmartCard.getLibName();
        }

        public long Index { get; }

        public string Name { get; }

        public string LibName { get; }

        public SmartCard SmartCard { get; }

        /// <summary>
        /// Karttaki imza sertifikaları, bulundukları slot ile.
        /// </summary>
        public IEnumerable<Certificate> SignatureCertificates
        {
            get
            {
                return SmartCard.getSlotList()
                    .SelectMany(slot => SmartCard.getSignatureCertificates(slot).Select(c => new Certificate(new ECertificate(c), slot)))
                    .ToList();
            }
        }

        public Certificate GetSignatureCertificate(string serial)
        {
            return SignatureCertificates.FirstOrDefault(c => c.CertificateSerialNumber == serial);
        }

        /// <summary>
        /// Bağlı terminaller. HSM cihazları ayrı listelenir; bu kurulumda HSM yoktur.
        /// </summary>
        public static IEnumerable<Terminal> GetTerminals(bool isHsm)
        {
            if (isHsm)
            {
                return new Terminal[0];
            }
            return SmartCard.getCardTerminals().Select((name, i) => new Terminal(i, name)).ToList();
        }

        /// <summary>
        /// Index değerindeki terminal; yoksa null.
        /// </summary>
        public static Terminal GetTerminalByIndex(long index, bool isHsm = false)
        {
            return GetTerminals(isHsm).FirstOrDefault(t => t.Index == index);
        }
    }

    public static class SignerUtil
    {
        /// <summary>
        /// Sertifikanın anahtar türüne ve özet algoritmasına göre imza algoritması adı, ör. "RSA-with-SHA256".
        /// </summary>
        public static string FindSignatureAlgorithm(ECertificate certificate, DigestAlgorithms digestAlgorithm)
        {
            var keyAlgorithm = SignatureAlg.fromAlgorithmIdentifier(certificate.getPublicKeyAlgorithm()).getmObj1().getAsymmetricAlg().getName();
            return keyAlgorithm + "-with-" + digestAlgorithm.ToString();
        }
    }
}
