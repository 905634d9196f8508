/*
 * Turns a shared secret into time-based one-time codes and moves such setups in and out of otpauth
 * addresses and Base32 text. Code and RestSekunden count whole periods since the Unix epoch, and
 * CodeFuerZaehler hashes that counter with HmacErzeugen and truncates the result to a number of
 * digits. TryParse accepts an otpauth address, which goes through UriLesen and Abfrage, or a bare
 * Base32 secret, which gets the default settings. ZuUri and GeheimnisBase32 write the same data
 * back out. Leeren zeroes the private copy of the secret, so it belongs after the last call that
 * needs the secret.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WelraNo.Sicherheit
{
    /// <summary>
    /// HOTP/TOTP nach RFC 4226/6238, Geheimnis im Eintragsfeld otp, Base32-
    /// Kodierung wie bei Authenticator-Apps.
    /// </summary>
    public sealed class Totp
    {
        public const string FeldSchluessel = "otp";
        public const int StandardPeriode = 30;
        public const int StandardStellen = 6;

        private const string Base32Zeichen = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        /// <summary>
        /// Counting from 1970-01-01 UTC gives the RFC 6238 start time of zero, so codes match those
        /// of other apps.
        /// </summary>
        private static readonly DateTime Epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly byte[] _geheimnis;

        public Totp(byte[] geheimnis, TotpAlgorithmus algorithmus = TotpAlgorithmus.Sha1,
                    int stellen = StandardStellen, int periode = StandardPeriode,
                    string aussteller = "", string konto = "")
        {
            // These bounds are repeated in UriLesen, so a parsed address returns false instead of
            // reaching these exceptions.
            if (geheimnis == null || geheimnis.Length == 0)
                throw new ArgumentException("Das Geheimnis fehlt.", "geheimnis");
            if (stellen < 6 || stellen > 8)
                throw new ArgumentOutOfRangeException("stellen");
            if (periode < 1 || periode > 3600)
                throw new ArgumentOutOfRangeException("periode");
            // The copy means the caller can clear or reuse its own array, and Leeren only wipes
            // this instance's bytes.
            _geheimnis = (byte[])geheimnis.Clone();
            Algorithmus = algorithmus;
            Stellen = stellen;
            Periode = periode;
            Aussteller = aussteller ?? string.Empty;
            Konto = konto ?? string.Empty;
        }

        public TotpAlgorithmus Algorithmus { get; }
        public int Stellen { get; }
        public int Periode { get; }
        public string Aussteller { get; }
        public string Konto { get; }

        public void Leeren()
        {
            Array.Clear(_geheimnis, 0, _geheimnis.Length);
        }

        /// <summary>Ob die Eingabe eine otpauth-Adresse mit dem Steam-Encoder ist.</summary>
        public static bool IstSteam(string eingabe)
        {
            if (string.IsNullOrWhiteSpace(eingabe))
                return false;
            var text = eingabe.Trim();
            if (!text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
                return false;
            // Abfrage strips the leading question mark itself, so the substring can start at it.
            int frage = text.IndexOf('?');
            if (frage < 0)
                return false;
            string encoder;
            return Abfrage(text.Substring(frage)).TryGetValue("encoder", out encoder)
                && string.Equals(encoder.Trim(), "steam", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Das Geheimnis in Base32.</summary>
        public string GeheimnisBase32
        {
            get { return Base32Kodieren(_geheimnis); }
        }

        /// <summary>
        /// Der TOTP-Code zum angegebenen Zeitpunkt (ohne Angabe: jetzt) nach RFC 6238.
        /// </summary>
        public string Code(DateTime? zeitpunkt = null)
        {
            var zeit = zeitpunkt ?? DateTime.UtcNow;
            // Fractional seconds are dropped before dividing; for example, 59.9 seconds after the
            // epoch with a period of 30 gives sek 59 and counter 1. A DateTime of unspecified kind
            // is treated as local time by ToUniversalTime.
            long sek = (long)Math.Floor((zeit.ToUniversalTime() - Epoche).TotalSeconds);
            return CodeFuerZaehler(sek / Periode);
        }

        /// <summary>Sekunden bis zum Ablauf des aktuellen Zeitschrittts.</summary>
        public int RestSekunden(DateTime? zeitpunkt = null)
        {
            var zeit = zeitpunkt ?? DateTime.UtcNow;
            long sek = (long)Math.Floor((zeit.ToUniversalTime() - Epoche).TotalSeconds);
            // The result runs from Periode down to 1 and is never 0. With sek 59 and period 30, 59
            // % 30 = 29, so 1 second is left; at sek 60 a full 30 is returned.
            return Periode - (int)(sek % Periode);
        }

        private string CodeFuerZaehler(long zaehler)
        {
            var zaehlerBytes = BitConverter.GetBytes(zaehler);
            // The RFC hashes the counter as eight bytes in big-endian order, so little-endian
            // machines need the reversed byte order.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(zaehlerBytes);
            byte[] hash;
            using (var hmac = HmacErzeugen())
                hash = hmac.ComputeHash(zaehlerBytes);
            // The low four bits of the last hash byte pick an offset from 0 to 15. Reading
            // offset+3 therefore stays inside even the 20-byte SHA-1 hash. Masking the first byte
            // with 0x7F clears the sign bit, so binaer is never negative.
            int offset = hash[hash.Length - 1] & 0x0F;
            int binaer = ((hash[offset] & 0x7F) << 24)
                | (hash[offset + 1] << 16)
                | (hash[offset + 2] << 8)
                | hash[offset + 3];
            // For 6 digits wert becomes 1000000, and PadLeft restores leading zeros, so a
            // remainder of 42 becomes "000042".
            long wert = 1;
            for (int i = 0; i < Stellen; i++)
                wert *= 10;
            return (binaer % wert).ToString(CultureInfo.InvariantCulture).PadLeft(Stellen, '0');
        }

        private HMAC HmacErzeugen()
        {
            // Any value other than Sha256 or Sha512 falls back to SHA-1; the caller disposes the
            // returned HMAC.
            switch (Algorithmus)
            {
                case TotpAlgorithmus.Sha256:
                    return new HMACSHA256(_geheimnis);
                case TotpAlgorithmus.Sha512:
                    return new HMACSHA512(_geheimnis);
                default:
                    return new HMACSHA1(_geheimnis);
            }
        }

        /// <summary>Im otpauth-Format, für die Übergabe an Authenticator-Apps.</summary>
        public string ZuUri()
        {
            // Both parts give the label "issuer:account"; otherwise whichever part is non-empty is
            // used, and with neither the label is empty.
            var name = Aussteller.Length > 0 && Konto.Length > 0
                ? Aussteller + ":" + Konto
                : (Konto.Length > 0 ? Konto : Aussteller);
            var sb = new StringBuilder("otpauth://totp/");
            sb.Append(Uri.EscapeDataString(name));
            sb.Append("?secret=").Append(GeheimnisBase32);
            sb.Append("&period=").Append(Periode.ToString(CultureInfo.InvariantCulture));
            sb.Append("&digits=").Append(Stellen.ToString(CultureInfo.InvariantCulture));
            // The enum names upper-cased give SHA1, SHA256 or SHA512, which are exactly the
            // spellings the switch in UriLesen accepts.
            sb.Append("&algorithm=").Append(Algorithmus.ToString().ToUpperInvariant());
            if (Aussteller.Length > 0)
                sb.Append("&issuer=").Append(Uri.EscapeDataString(Aussteller));
            return sb.ToString();
        }

        /// <summary>
        /// Liest eine otpauth-Adresse oder ein bloßes Base32-Geheimnis.
        /// </summary>
        public static bool TryParse(string eingabe, out Totp ergebnis)
        {
            ergebnis = null;
            if (string.IsNullOrWhiteSpace(eingabe))
                return false;
            var text = eingabe.Trim();
            try
            {
                if (text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
                    return UriLesen(text, out ergebnis);
                byte[] bytes;
                if (!Base32Dekodieren(text, out bytes))
                    return false;
                ergebnis = new Totp(bytes);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static bool UriLesen(string text, out Totp ergebnis)
        {
            ergebnis = null;
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri))
                return false;
            // Only the totp type is read, so hotp addresses are rejected.
            if (!string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
                return false;
            var name = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            var abfrage = Abfrage(uri.Query);

            string encoder;
            // Any encoder other than empty or default, such as the one IstSteam detects, makes
            // parsing fail rather than produce codes in the wrong format.
            if (abfrage.TryGetValue("encoder", out encoder) && encoder.Trim().Length > 0
                && !string.Equals(encoder.Trim(), "default", StringComparison.OrdinalIgnoreCase))
                return false;
            string secret;
            byte[] geheimnis;
            if (!abfrage.TryGetValue("secret", out secret) || !Base32Dekodieren(secret, out geheimnis))
                return false;

            int stellen = StandardStellen;
            int periode = StandardPeriode;
            string zahl;
            // NumberStyles.None rejects signs, spaces and separators, so " 6" or "+6" fails. A
            // missing parameter leaves the default in place.
            if (abfrage.TryGetValue("digits", out zahl) && !int.TryParse(zahl, NumberStyles.None, CultureInfo.InvariantCulture, out stellen))
                return false;
            if (abfrage.TryGetValue("period", out zahl) && !int.TryParse(zahl, NumberStyles.None, CultureInfo.InvariantCulture, out periode))
                return false;
            if (stellen < 6 || stellen > 8 || periode < 1 || periode > 3600)
                return false;

            TotpAlgorithmus algorithmus = TotpAlgorithmus.Sha1;
            if (abfrage.TryGetValue("algorithm", out zahl))
            {
                // Removing hyphens also accepts spellings such as "sha-256".
                switch (zahl.Trim().ToUpperInvariant().Replace("-", ""))
                {
                    case "SHA1": algorithmus = TotpAlgorithmus.Sha1; break;
                    case "SHA256": algorithmus = TotpAlgorithmus.Sha256; break;
                    case "SHA512": algorithmus = TotpAlgorithmus.Sha512; break;
                    default: return false;
                }
            }

            string aussteller;
            abfrage.TryGetValue("issuer", out aussteller);
            string konto = name;
            int trenner = name.IndexOf(':');
            // For a label such as "Example:alice", an issuer from the query wins over "Example",
            // and the account becomes "alice". A label without a colon is taken whole as the
            // account.
            if (trenner >= 0)
            {
                if (string.IsNullOrEmpty(aussteller))
                    aussteller = name.Substring(0, trenner).Trim();
                konto = name.Substring(trenner + 1).Trim();
            }
            ergebnis = new Totp(geheimnis, algorithmus, stellen, periode, aussteller ?? string.Empty, konto);
            return true;
        }

        private static Dictionary<string, string> Abfrage(string abfrage)
        {
            var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Pairs without '=' or with an empty key are skipped, and a later duplicate key
            // overwrites an earlier one. Keys are compared case-insensitively, and '+' becomes a
            // space only in values.
            foreach (var paar in abfrage.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = paar.IndexOf('=');
                if (i <= 0)
                    continue;
                werte[Uri.UnescapeDataString(paar.Substring(0, i))] = Uri.UnescapeDataString(
                    paar.Substring(i + 1).Replace('+', ' '));
            }
            return werte;
        }

        /// <summary>Base32 (RFC 4648 ohne Auffüllzeichen, großgeschrieben).</summary>
        public static string Base32Kodieren(byte[] daten)
        {
            var sb = new StringBuilder();
            int puffer = 0;
            int bits = 0;
            foreach (var b in daten)
            {
                // New bits enter at the bottom, and each 5-bit group is taken from the top. For
                // the single byte 0xFF this gives 31, '7', then 3 bits are left over.
                puffer = (puffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Base32Zeichen[(puffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
                // Only the leftover bits, fewer than five, are kept, so the buffer never grows
                // past 13 bits.
                puffer &= (1 << bits) - 1;
            }
            if (bits > 0)
                sb.Append(Base32Zeichen[(puffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>Tolerant gegen Kleinschreibung, Leerraum, Bindestriche und Auffüllzeichen =.</summary>
        public static bool Base32Dekodieren(string text, out byte[] daten)
        {
            daten = null;
            var liste = new List<byte>();
            int puffer = 0;
            int bits = 0;
            foreach (var roh in text)
            {
                // Padding and separators are skipped wherever they appear, not only at the end.
                if (roh == ' ' || roh == '-' || roh == '=' || roh == '\t' || roh == '\r' || roh == '\n')
                    continue;
                int wert = Base32Zeichen.IndexOf(char.ToUpperInvariant(roh));
                if (wert < 0)
                    return false;
                puffer = (puffer << 5) | wert;
                bits += 5;
                if (bits >= 8)
                {
                    // Whole bytes are emitted as soon as eight bits are ready. Trailing bits that
                    // never fill a byte are dropped, so "74" decodes back to the single byte 0xFF.
                    liste.Add((byte)((puffer >> (bits - 8)) & 0xFF));
                    bits -= 8;
                    puffer &= (1 << bits) - 1;
                }
            }
            // Input yielding no whole byte counts as invalid, so an empty string or a single
            // character returns false.
            if (liste.Count == 0)
                return false;
            daten = liste.ToArray();
            return true;
        }
    }
}
