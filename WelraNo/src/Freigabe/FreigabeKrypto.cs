using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Sodium;
using WelraNo.Abgleich;
using WelraNo.Kdbx;

namespace WelraNo.Freigabe
{
    /// <summary>
    /// Die Kryptografie der Freigabe per Handy: Koppeln, Anfrage und Antwort.
    /// </summary>
    /// <remarks>
    /// Die Antwort des Handys ist ein versiegelter Umschlag (X25519, XSalsa20-Poly1305) an den
    /// öffentlichen Schlüssel des PCs mit Z ‖ Nonce ‖ Unix-Sekunden (8 Byte, Big Endian); Z ist der
    /// zusammengesetzte Schlüssel des Tresors.
    /// </remarks>
    public static class FreigabeKrypto
    {
        /// <summary>So weit darf die Zeit der Antwort von der Uhr des PCs abweichen.</summary>
        private const long ZeitFensterSekunden = 120;

        private static readonly byte[] Zweck = Encoding.ASCII.GetBytes("WelraNo Freigabe v1");

        /// <summary>
        /// Ein neues Schlüsselpaar für diesen PC, mit einem MAC, der den öffentlichen Schlüssel und
        /// die E-Mail an Z bindet. So kann das Handy, das das Hauptpasswort kennt, ihm trauen.
        /// </summary>
        public static Kopplung Koppeln(byte[] z, string email)
        {
            if (z == null || z.Length != 32) throw new ArgumentException("Z muss 32 Byte lang sein.", nameof(z));
            var salz = SodiumCore.GetRandomBytes(16);
            using (var paar = PublicKeyBox.GenerateKeyPair())
            {
                var oeffentlich = paar.PublicKey;
                return new Kopplung
                {
                    Oeffentlich = oeffentlich,
                    Geheim = paar.PrivateKey,
                    Salz = salz,
                    Mac = Mac(z, salz, oeffentlich, email),
                };
            }
        }

        /// <summary>
        /// HMAC-SHA256 under HKDF(Z, salt, "WelraNo Freigabe v1") over public key ‖ UTF-8 e-mail.
        /// </summary>
        public static byte[] Mac(byte[] z, byte[] salz, byte[] oeffentlich, string email)
        {
            var schluessel = Hkdf.Ableiten(z, salz, Zweck, 32);
            var adresse = Encoding.UTF8.GetBytes(email ?? string.Empty);
            var daten = new byte[oeffentlich.Length + adresse.Length];
            Buffer.BlockCopy(oeffentlich, 0, daten, 0, oeffentlich.Length);
            Buffer.BlockCopy(adresse, 0, daten, oeffentlich.Length, adresse.Length);
            try
            {
                using (var hmac = new HMACSHA256(schluessel)) return hmac.ComputeHash(daten);
            }
            finally
            {
                Array.Clear(schluessel, 0, schluessel.Length);
            }
        }

        /// <summary>32 Zufallsbytes für eine Anfrage.</summary>
        public static byte[] NeueNonce()
        {
            return SodiumCore.GetRandomBytes(32);
        }

        /// <summary>
        /// Der Code, den PC und Handy zum Vergleich zeigen: die ersten 4 Byte von
        /// SHA-256(Nonce ‖ öffentlicher Schlüssel) als Zahl modulo 1 000 000, sechsstellig.
        /// </summary>
        public static string Abgleichcode(byte[] nonce, byte[] oeffentlich)
        {
            if (nonce == null) throw new ArgumentNullException(nameof(nonce));
            if (oeffentlich == null) throw new ArgumentNullException(nameof(oeffentlich));
            var daten = new byte[nonce.Length + oeffentlich.Length];
            Buffer.BlockCopy(nonce, 0, daten, 0, nonce.Length);
            Buffer.BlockCopy(oeffentlich, 0, daten, nonce.Length, oeffentlich.Length);
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(daten);
            var zahl = ((uint)h[0] << 24) | ((uint)h[1] << 16) | ((uint)h[2] << 8) | h[3];
            return (zahl % 1000000).ToString("D6", CultureInfo.InvariantCulture);
        }

        /// <summary>„123456“ wird „123 456“.</summary>
        public static string CodeAnzeige(string code)
        {
            if (code == null || code.Length != 6) return code ?? string.Empty;
            return code.Substring(0, 3) + " " + code.Substring(3);
        }

        /// <summary>
        /// Öffnet die Antwort des Handys. Liefert Z, wenn sie sich öffnen lässt, die Nonce dieser
        /// Anfrage trägt und ihre Zeit höchstens 120 s von jetztUtc abweicht; sonst null.
        /// </summary>
        public static byte[] Oeffnen(byte[] antwort, Kopplung kopplung, byte[] nonce, DateTime jetztUtc)
        {
            if (antwort == null || kopplung == null || nonce == null) return null;
            byte[] klar;
            try
            {
                klar = SealedPublicKeyBox.Open(antwort, kopplung.Geheim, kopplung.Oeffentlich);
            }
            catch (CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
            try
            {
                if (klar.Length != 32 + 32 + 8) return null;
                var empfangen = new byte[32];
                Buffer.BlockCopy(klar, 32, empfangen, 0, 32);
                if (!KdfParameter.Gleich(empfangen, nonce)) return null;
                long sekunden = 0;
                for (var i = 64; i < 72; i++) sekunden = (sekunden << 8) | klar[i];
                var jetzt = new DateTimeOffset(DateTime.SpecifyKind(jetztUtc, DateTimeKind.Utc)).ToUnixTimeSeconds();
                if (sekunden < jetzt - ZeitFensterSekunden || sekunden > jetzt + ZeitFensterSekunden) return null;
                var z = new byte[32];
                Buffer.BlockCopy(klar, 0, z, 0, 32);
                return z;
            }
            finally
            {
                Array.Clear(klar, 0, klar.Length);
            }
        }
    }
}
