// Stand-in for the ESYA smart card (PKCS#11) access: a plain software card in place of the device.
// Each reader is one PKCS#12 file in the cards folder (stubs/Esya/cards, copied beside the program);
// its certificates are readable without the PIN, the PIN opens its private key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using tr.gov.tubitak.uekae.esya.api.asn.pkcs8;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common;
using tr.gov.tubitak.uekae.esya.api.common.crypto;

namespace tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11
{
    public class SmartCard
    {
        /// <summary>The folder of the software cards: "cards" beside the program.</summary>
        public static string CardsDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cards");

        private const long Slot = 1;
        private readonly string file;
        private bool sessionOpen;
        private EPrivateKeyInfo privateKey;

        public SmartCard(string terminal)
        {
            file = Path.Combine(CardsDirectory, terminal + ".p12");
            if (!File.Exists(file))
                throw new ESYAException("Terminal bulunamadı: " + terminal);
        }

        /// <summary>The names of the connected readers.</summary>
        public static string[] getCardTerminals()
        {
            if (!Directory.Exists(CardsDirectory))
                return new string[0];
            return Directory.GetFiles(CardsDirectory, "*.p12").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The name of the card's PKCS#11 library.</summary>
        public string getLibName() => "softcard";

        public long[] getSlotList() => new[] { Slot };

        /// <summary>The signing certificates (not CA certificates) that the card in the slot holds; no PIN is needed.</summary>
        public List<byte[]> getSignatureCertificates(long slot)
        {
            checkSlot(slot);
            var pfx = Pfx.GetInstance(Asn1Object.FromByteArray(File.ReadAllBytes(file)));
            var authSafe = AuthenticatedSafe.GetInstance(Asn1OctetString.GetInstance(pfx.AuthSafe.Content).GetOctets());
            return authSafe.GetContentInfo()
                .Where(ci => ci.ContentType.Equals(PkcsObjectIdentifiers.Data))
                .SelectMany(ci => Asn1Sequence.GetInstance(Asn1OctetString.GetInstance(ci.Content).GetOctets()).Cast<Asn1Encodable>())
                .Select(SafeBag.GetInstance)
                .Where(bag => bag.BagID.Equals(PkcsObjectIdentifiers.CertBag))
                .Select(bag => Asn1OctetString.GetInstance(CertBag.GetInstance(bag.BagValue).CertValue).GetOctets())
                .Where(der => !new ECertificate(der).isCACertificate())
                .ToList();
        }

        public void openSession(long slot)
        {
            checkSlot(slot);
            if (sessionOpen)
                throw new ESYAException("Oturum zaten açık.");
            sessionOpen = true;
        }

        /// <summary>The PIN opens the card file; a wrong PIN fails.</summary>
        public void login(string pin)
        {
            if (!sessionOpen)
                throw new ESYAException("Açık oturum yok.");
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            try
            {
                using (var stream = File.OpenRead(file))
                    store.Load(stream, (pin ?? "").ToCharArray());
            }
            catch (Exception ex)
            {
                throw new ESYAException("PIN hatalı.", ex);
            }
            privateKey = new EPrivateKeyInfo(store.Aliases.Cast<string>().Where(store.IsKeyEntry).Select(a => store.GetKey(a).Key).First());
        }

        public void logout()
        {
            if (privateKey == null)
                throw new ESYAException("Oturum açılmamış.");
            privateKey = null;
        }

        public void closeSession()
        {
            if (!sessionOpen)
                throw new ESYAException("Açık oturum yok.");
            sessionOpen = false;
            privateKey = null;
        }

        /// <summary>A signer with the card's key; the algorithm name (e.g. "RSA-with-SHA256") picks the hash.</summary>
        public BaseSigner getSigner(ECertificate certificate, string signatureAlgorithm)
        {
            if (privateKey == null)
                throw new ESYAException("Kartta oturum açılmamış.");
            if (!getSignatureCertificates(Slot).Any(x => new ECertificate(x).Equals(certificate)))
                throw new ESYAException("Sertifika kartta bulunamadı.");
            return new crypto.SoftKeySigner(privateKey.Key, signatureAlgorithm);
        }

        private static void checkSlot(long slot)
        {
            if (slot != Slot)
                throw new ESYAException("Geçersiz slot: " + slot);
        }
    }
}
