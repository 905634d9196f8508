/*
 * Handles a per-program license file kept next to the executable. Its code is a base64url payload
 * and a base64url P-256 signature, separated by a dot. Pruefe reads the file, Entschluessele
 * verifies and parses it, and PruefeCode then compares product, sign-in name and expiry in that
 * order. FreischaltenAsync asks the server for a code, Speichere stores it after backing up the
 * previous file, and Anfragecode turns the sign-in name into a short typed code. MeldeAsync and
 * FrageLizenzAsync post usage data, and only FrageLizenzAsync turns the reply into a verdict.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PribeNex
{
    // Was im Lizenzcode steht - das Programm selbst veraendert den Code nicht
    public sealed class PortabelLizenzDaten
    {
        /// <summary>
        /// These fields are filled by Entschluessele from the payload keys p, n, e, k and l.
        /// Missing keys become empty strings, and Kennung is lowercased.
        /// </summary>
        public string Produkt, Name, Email, Kennung, Lizenzschluessel;
        /// <summary>
        /// Objects returned by Entschluessele always hold exactly 32 bytes here; any other length
        /// rejects the whole code.
        /// </summary>
        public byte[] Datenschluessel;
        /// <summary>
        /// Set to DateTime.MinValue when key a is missing or not in yyyy-MM-dd form.
        /// </summary>
        public DateTime Ausgestellt;
        /// <summary>
        /// Null means no expiry, and PruefeCode then never reports Abgelaufen.
        /// </summary>
        public DateTime? GueltigBis;
        /// <summary>
        /// Holds the code after Bereinige, not the raw input.
        /// </summary>
        public string Code;
    }

    // Antwort der beiden Server-Adressen
    public sealed class PortabelAntwort
    {
        /// <summary>
        /// FreischaltenAsync sets "fehler" when the server omits status; the other fields may be
        /// null.
        /// </summary>
        public string Status;
        public string Lizenz;
        public string An;
        public string Grund;
    }

    public static class PortabelLizenz
    {
        public const string ServerAdresse = "https://api.lizenzserver.example/portabel_freischalten.php";
        public const string MeldeAdresse = "https://api.lizenzserver.example/portabel_melden.php";

        // Eigener Geheimcode aller Programme der Portabel-Anwendung - im Programm und auf dem Server sind sie gleich
        internal const string ProgrammSchluessel = "ABC123";

        // Oeffentlicher Pruefschluessel, fest in das Programm eingebaut
        const string SchluesselX = "Jn6pzy1rPUwPC3cEsb6qtiQFwS9hJxRKAN5aIYvRFZM=";
        /// <summary>
        /// X and Y are the coordinates of a P-256 public point and are read only by SignaturStimmt.
        /// </summary>
        const string SchluesselY = "W/7fNisBakRha2Eld3agksux91TbM1RPZC+jbEB41+w=";

        // Zeichenvorrat fuer den Anfragecode
        const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        // Der Windows-Name, klein geschrieben - muss mit der Kennung des Servers zusammenpassen
        public static string Kennung
        {
            // The text is built as domain, backslash, user name, then lowercased. The same string
            // must match the payload's k value and is the input of Anfragecode.
            get { return (Environment.UserDomainName + "\\" + Environment.UserName).ToLowerInvariant(); }
        }

        // Der Ordner, in dem das Programm selbst steht
        public static string Programmordner
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        // Noetig, weil jedes Portabel-Programm eine eigene .exe hat
        public static string Dateipfad(string produkt)
        {
            // Example: a product named Test gives Test.lizenz in the program folder, and Speichere
            // keeps the previous file as Test.lizenz.alt.
            return Path.Combine(Programmordner, produkt + ".lizenz");
        }

        public static PortabelStatus Pruefe(string produkt, out PortabelLizenzDaten daten)
        {
            daten = null;
            string pfad = Dateipfad(produkt);
            // A missing file gives Fehlt and an unreadable one gives Beschaedigt, so only a
            // readable file reaches the signature check.
            if (!File.Exists(pfad)) return PortabelStatus.Fehlt;
            string code;
            try { code = File.ReadAllText(pfad, Encoding.ASCII); }
            catch { return PortabelStatus.Beschaedigt; }
            return PruefeCode(code, produkt, out daten);
        }

        public static PortabelStatus PruefeCode(string code, string produkt, out PortabelLizenzDaten daten)
        {
            daten = Entschluessele(code);
            if (daten == null) return PortabelStatus.Beschaedigt;      // Signatur oder Aufbau stimmen nicht
            // The order decides which status wins when several apply. A code for another product
            // is reported before a sign-in mismatch or expiry is looked at.
            if (!string.Equals(daten.Produkt, produkt, StringComparison.OrdinalIgnoreCase))
                return PortabelStatus.AnderesProgramm;
            if (!string.Equals(daten.Kennung, Kennung, StringComparison.OrdinalIgnoreCase))
                return PortabelStatus.AndereAnmeldung;
            // The code stays valid through the whole GueltigBis day and expires the next day,
            // judged by the local clock.
            if (daten.GueltigBis != null && DateTime.Today > daten.GueltigBis.Value.Date)
                return PortabelStatus.Abgelaufen;
            return PortabelStatus.Gueltig;
        }

        // Der bisherige Lizenzcode wird gesichert - so gibt es keinen Zeitpunkt ohne gueltigen Lizenzcode
        public static void Speichere(string produkt, string code)
        {
            string pfad = Dateipfad(produkt);
            // The old file is copied, not moved, so a valid code stays on disk while the new one
            // is written. The .alt file is overwritten on each save.
            if (File.Exists(pfad)) File.Copy(pfad, pfad + ".alt", true);
            File.WriteAllText(pfad, Bereinige(code), Encoding.ASCII);
        }

        // Zerlegt den Lizenzcode - zuerst die Signatur, erst dann wird der Aufbau gelesen
        public static PortabelLizenzDaten Entschluessele(string code)
        {
            try
            {
                // Cleaning drops spaces, line breaks and any other characters outside letters,
                // digits, '-', '_' and '.'.
                code = Bereinige(code);
                int punkt = code.IndexOf('.');
                // punkt < 1 rejects both a code with no dot and one that starts with a dot.
                if (punkt < 1) return null;
                byte[] nutzdaten = Base64Url(code.Substring(0, punkt));
                byte[] signatur = Base64Url(code.Substring(punkt + 1));
                // A raw P-256 signature is 64 bytes: r and s at 32 bytes each.
                if (signatur.Length != 64 || !SignaturStimmt(nutzdaten, signatur)) return null;

                JObject inhalt = JObject.Parse(Encoding.UTF8.GetString(nutzdaten));
                if ((int?)inhalt["v"] != 1) return null;                // eine spaetere, hier nicht bekannte Fassung
                var daten = new PortabelLizenzDaten
                {
                    Produkt = (string)inhalt["p"] ?? string.Empty,
                    Name = (string)inhalt["n"] ?? string.Empty,
                    Email = (string)inhalt["e"] ?? string.Empty,
                    Kennung = ((string)inhalt["k"] ?? string.Empty).ToLowerInvariant(),
                    Lizenzschluessel = (string)inhalt["l"] ?? string.Empty,
                    Datenschluessel = Convert.FromBase64String((string)inhalt["d"] ?? string.Empty),
                    Ausgestellt = Datum((string)inhalt["a"]) ?? DateTime.MinValue,
                    GueltigBis = Datum((string)inhalt["g"]),
                    Code = code
                };
                // Any exception during decoding, parsing or conversion is caught and returns null,
                // which PruefeCode reports as Beschaedigt.
                return daten.Datenschluessel.Length == 32 ? daten : null;
            }
            catch { return null; }
        }

        internal static bool SignaturStimmt(byte[] nutzdaten, byte[] signatur)
        {
            // A key object is built for each check. VerifyData hashes the payload with SHA-256 and
            // expects the 64-byte r-and-s signature form.
            var parameter = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Convert.FromBase64String(SchluesselX), Y = Convert.FromBase64String(SchluesselY) }
            };
            using (ECDsa pruefer = ECDsa.Create(parameter))
                return pruefer.VerifyData(nutzdaten, signatur, HashAlgorithmName.SHA256);
        }

        // Zeichen in Vierergruppen, zum Abschreiben gedacht
        public static string Anfragecode()
        {
            byte[] roh = Encoding.UTF8.GetBytes(Kennung);
            byte[] pruefung;
            using (SHA256 sha = SHA256.Create()) pruefung = sha.ComputeHash(roh);
            byte[] folge = new byte[roh.Length + 1];
            Buffer.BlockCopy(roh, 0, folge, 0, roh.Length);
            // The first byte of the SHA-256 hash of the name is appended as a check byte, so the
            // code carries a short checksum of the name.
            folge[roh.Length] = pruefung[0];

            var breit = new StringBuilder();                             // Bytes als lueckenlose 0-1-Reihe
            // Each byte becomes exactly 8 bits, most significant bit first.
            foreach (byte wert in folge) breit.Append(Convert.ToString(wert, 2).PadLeft(8, '0'));
            while (breit.Length % 5 != 0) breit.Append('0');             // bis zur naechsten vollen 5er-Gruppe auffuellen
            var ergebnis = new StringBuilder();
            // Example: an 8-character ASCII name gives 9 bytes, which is 72 bits. Padding brings
            // this to 75 bits, which is 15 characters in groups of 4-4-4-3.
            for (int i = 0; i < breit.Length; i += 5)
            {
                if (i > 0 && (i / 5) % 4 == 0) ergebnis.Append('-');     // je vier Zeichen eine Gruppe
                // Each 5-bit group is a value from 0 to 31 and picks one character from the
                // 32-character Crockford set, which leaves out I, L, O and U.
                ergebnis.Append(Crockford[Convert.ToInt32(breit.ToString(i, 5), 2)]);
            }
            return ergebnis.ToString();
        }

        // Fordert beim Server einen Lizenzcode fuer diese Anmeldung an
        public static async Task<PortabelAntwort> FreischaltenAsync(string produkt, string name, string email)
        {
            // Adds TLS 1.2 to the protocols allowed for the whole process without removing ones
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var anfrage = new JObject
            {
                ["key"] = ProgrammSchluessel,
                ["produktname"] = produkt,
                ["kunde_name"] = name,
                ["kunde_email"] = email,
                ["kennung"] = Kennung,
                ["genutzte_version"] = Anwendung.Programmversion,
                ["weg"] = "programm"
            };
            // Uses the system proxy with the Windows credentials of the signed-in user, for
            // proxies that require authentication.
            var handler = new HttpClientHandler { UseProxy = true, DefaultProxyCredentials = CredentialCache.DefaultCredentials };
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
            using (var inhalt = new StringContent(anfrage.ToString(), Encoding.UTF8, "application/json"))
            using (var antwort = await client.PostAsync(ServerAdresse, inhalt).ConfigureAwait(false))
            {
                // The body is read whatever the HTTP status is, so a JSON error reply still comes
                // back as a PortabelAntwort; only a non-JSON body becomes a generic fehler answer.
                // Network errors and the 20-second timeout are not caught and reach the caller.
                string text = await antwort.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject ergebnis;
                try { ergebnis = JObject.Parse(text); }
                catch { return new PortabelAntwort { Status = "fehler", Grund = "Der Lizenzserver hat unerwartet geantwortet (HTTP " + (int)antwort.StatusCode + ")." }; }
                return new PortabelAntwort
                {
                    Status = (string)ergebnis["status"] ?? "fehler",
                    Lizenz = (string)ergebnis["lizenz"],
                    An = (string)ergebnis["an"],
                    Grund = (string)ergebnis["grund"]
                };
            }
        }

        // Meldet die Nutzung des Programms an den Server
        public static async Task MeldeAsync(string produkt)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var anfrage = new JObject
            {
                ["key"] = ProgrammSchluessel,
                ["produktname"] = produkt,
                ["kennung"] = Kennung,
                ["genutzte_version"] = Anwendung.Programmversion
            };
            var handler = new HttpClientHandler { UseProxy = true, DefaultProxyCredentials = CredentialCache.DefaultCredentials };
            // The response is disposed unread and its status code ignored, while network errors
            // and the 10-second timeout propagate.
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) })
            using (var inhalt = new StringContent(anfrage.ToString(), Encoding.UTF8, "application/json"))
            using (await client.PostAsync(MeldeAdresse, inhalt).ConfigureAwait(false)) { }
        }

        // Die Lizenzanfrage meldet das Programm zugleich als benutzt
        public static async Task<PortabelServerurteil> FrageLizenzAsync(string produkt, string lizenzschluessel, TimeSpan zeitgrenze, string adresse = null)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var anfrage = new JObject
                {
                    ["key"] = ProgrammSchluessel,
                    ["produktname"] = produkt,
                    ["kennung"] = Kennung,
                    ["genutzte_version"] = Anwendung.Programmversion,
                    ["lizenzschluessel"] = lizenzschluessel ?? string.Empty
                };
                var handler = new HttpClientHandler { UseProxy = true, DefaultProxyCredentials = CredentialCache.DefaultCredentials };
                using (var client = new HttpClient(handler) { Timeout = zeitgrenze })
                using (var inhalt = new StringContent(anfrage.ToString(), Encoding.UTF8, "application/json"))
                using (var antwort = await client.PostAsync(adresse ?? PortabelLizenz.MeldeAdresse, inhalt).ConfigureAwait(false))
                {
                    // An HTTP error, bad JSON, a status other than ok, an unknown lizenz value or
                    // any exception caught below gives KeineAntwort. Only the exact strings
                    // gesperrt and gueltig produce a verdict.
                    if (!antwort.IsSuccessStatusCode) return PortabelServerurteil.KeineAntwort;
                    JObject ergebnis = JObject.Parse(await antwort.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (!string.Equals((string)ergebnis["status"], "ok", StringComparison.Ordinal))
                        return PortabelServerurteil.KeineAntwort;
                    string lizenz = (string)ergebnis["lizenz"];
                    if (string.Equals(lizenz, "gesperrt", StringComparison.Ordinal))
                        return PortabelServerurteil.Gesperrt;
                    return string.Equals(lizenz, "gueltig", StringComparison.Ordinal)
                        ? PortabelServerurteil.Gueltig
                        : PortabelServerurteil.KeineAntwort;
                }
            }
            catch
            {
                return PortabelServerurteil.KeineAntwort;
            }
        }

        public static void Entferne(string produkt)
        {
            string pfad = Dateipfad(produkt);
            // Removes both the current file and its backup; a file that is missing is skipped.
            if (File.Exists(pfad)) File.Delete(pfad);
            if (File.Exists(pfad + ".alt")) File.Delete(pfad + ".alt");
        }

        static string Bereinige(string code)
        {
            var ergebnis = new StringBuilder();
            string alter = code ?? string.Empty;
            for (int i = 0; i < alter.Length; i++)
            {
                char zeichen = alter[i];
                // char.IsLetterOrDigit also accepts non-ASCII letters, so those pass cleaning
                // unchanged.
                if (char.IsLetterOrDigit(zeichen) || zeichen == '-' || zeichen == '_' || zeichen == '.') ergebnis.Append(zeichen);
            }
            return ergebnis.ToString();
        }

        static byte[] Base64Url(string text)
        {
            // Turns base64url back into standard base64 and restores the padding. Example: a
            // 64-byte signature is 86 characters, and 86 % 4 = 2, so "==" is added to make 88. A
            // remainder of 1 does not occur in valid input and makes FromBase64String throw.
            string noetig = text.Replace('-', '+').Replace('_', '/');
            switch (noetig.Length % 4) { case 2: noetig += "=="; break; case 3: noetig += "="; break; }
            return Convert.FromBase64String(noetig);
        }

        static DateTime? Datum(string text)
        {
            DateTime ergebnis;
            // Only the exact yyyy-MM-dd form is accepted; null or any other text gives null.
            return DateTime.TryParseExact(text ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out ergebnis)
                ? ergebnis : (DateTime?)null;
        }
    }

    public sealed class Portabeloptionen
    {
        public string Produkt, Programmname;
        public Action<string> Protokoll;
        public string Meldeadresse;
        public string Produktseite = "https://www.lizenzserver.example/";
        public int WarteSekunden = 5;
    }

}
