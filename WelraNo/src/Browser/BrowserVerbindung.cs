using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelraNo.Browser
{
    /// <summary>
    /// Native Messaging mit dem Browser.
    /// </summary>
    public static class BrowserVerbindung
    {
        /// <summary>Der Name der Leitung in der Native-Messaging-Liste.</summary>
        public const string HostName = "com.pribenex820.welrano";

        /// <summary>Der Programmname der Brücke.</summary>
        public const string BrueckeDatei = "WelraNo-Bruecke.exe";

        /// <summary>Die Programmdatei des Hauptprogramms.</summary>
        public const string ProgrammDatei = "WelraNo.exe";

        /// <summary>Der Anfang der Leitungskennung.</summary>
        public const string PipePraefix = "WelraNo.Browser.";

        /// <summary>Die Kennung der Firefox-Erweiterung.</summary>
        public const string FirefoxKennung = "welrano@pribenex-820.com";

        /// <summary>Kennung der Entwicklungsfassung der Erweiterung.</summary>
        public const string EntwicklungKennung = "ckkaonjmgceichgcldejhdeiphgcbdla";

        /// <summary>Chrome-Web-Store-Kennung.</summary>
        public const string ChromeStoreKennung = "CHROME_STORE_EXTENSION_ID";

        /// <summary>Microsoft-Edge-Add-ons-Kennung.</summary>
        public const string EdgeStoreKennung = "EDGE_ADDONS_EXTENSION_ID";

        /// <summary>Die Adresse der signierten XPI-Datei.</summary>
        public const string FirefoxXpiAdresse = "https://downloads.example/erweiterung/welrano-1.0.1.xpi";

        /// <summary>
        /// Die anerkannten Chromium-Kennungen.
        /// </summary>
        public static readonly string[] ChromiumKennungen =
            new[] { EntwicklungKennung, ChromeStoreKennung, EdgeStoreKennung }
                .Where(k => k.Length > 0).Distinct(StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Ob eine Herkunft erlaubt ist: die Firefox-Kennung oder eine Chromium-Herkunft
        /// der Form chrome-extension://KENNUNG/ mit einer der anerkannten Kennungen.
        /// </summary>
        public static bool IstErlaubteHerkunft(string herkunft)
        {
            // A null or empty origin is never allowed.
            if (string.IsNullOrEmpty(herkunft)) return false;
            // The comparison is ordinal and exact, so a difference in case rejects the origin.
            if (string.Equals(herkunft, FirefoxKennung, StringComparison.Ordinal)) return true;
            return ChromiumKennungen.Any(
                k => string.Equals(herkunft, "chrome-extension://" + k + "/", StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Die Rahmenführung der Leitung: vier Byte Länge, dann die Nachricht.
    /// </summary>
    public static class Nachrichtenrahmen
    {
        /// <summary>Die Obergrenze einer Anfrage.</summary>
        public const int AnfrageHoechstLaenge = 64 * 1024;

        /// <summary>Die Obergrenze einer Antwort.</summary>
        public const int AntwortHoechstLaenge = 1024 * 1024;

        /// <summary>
        /// Liest eine Nachricht. Null heißt, der Browser hat die Leitung geschlossen.
        /// Eine abgeschnittene Nachricht ist ein Fehler.
        /// </summary>
        public static byte[] Lesen(System.IO.Stream ein, int hoechstLaenge)
        {
            var kopf = new byte[4];
            int gelesen = AllesLesen(ein, kopf);
            // Zero bytes before the header means the stream ended cleanly. A partial header is
            // treated as an error.
            if (gelesen == 0) return null;
            if (gelesen < 4) throw new System.IO.InvalidDataException("Der Nachrichtenkopf ist abgeschnitten.");
            // The length is little-endian. Bytes 0x10 0x00 0x00 0x00 give 16. A set top bit in the
            // last byte yields a negative value, which the next check rejects.
            int laenge = kopf[0] | (kopf[1] << 8) | (kopf[2] << 16) | (kopf[3] << 24);
            // The limit is checked before allocating, so a large header cannot force a huge array.
            if (laenge < 0 || laenge > hoechstLaenge)
                throw new System.IO.InvalidDataException("Die Nachricht ist zu lang.");
            // A length of 0 is allowed and returns an empty array, which is distinct from null.
            var daten = new byte[laenge];
            if (AllesLesen(ein, daten) < laenge)
                throw new System.IO.InvalidDataException("Die Nachricht ist abgeschnitten.");
            return daten;
        }

        /// <summary>Schreibt eine Nachricht.</summary>
        public static void Schreiben(System.IO.Stream aus, byte[] nachricht)
        {
            if (nachricht == null) throw new ArgumentNullException(nameof(nachricht));
            int laenge = nachricht.Length;
            // The header uses the same little-endian layout that Lesen expects.
            aus.Write(new[] { (byte)laenge, (byte)(laenge >> 8), (byte)(laenge >> 16), (byte)(laenge >> 24) }, 0, 4);
            aus.Write(nachricht, 0, laenge);
            // Flushing makes the complete message reach the reader without waiting on buffered
            // bytes.
            aus.Flush();
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until the buffer is
        /// full or the stream ends. The returned count lets callers tell a clean end (0) from
        /// truncation.
        /// </summary>
        private static int AllesLesen(System.IO.Stream ein, byte[] puffer)
        {
            int gelesen = 0;
            while (gelesen < puffer.Length)
            {
                int n = ein.Read(puffer, gelesen, puffer.Length - gelesen);
                if (n <= 0) break;
                gelesen += n;
            }
            return gelesen;
        }
    }

    /// <summary>
    /// Die registrierbare Domain (eTLD+1) eines Hosts nach der Public Suffix List.
    /// </summary>
    public static class RegistrierbareDomain
    {
        /// <summary>
        /// Must match the embedded resource name exactly, or the first lookup throws from Laden.
        /// </summary>
        private const string Ressource = "WelraNo.Browser.public_suffix_list.dat";

        /// <summary>
        /// Die registrierbare Domain des Hosts, oder null bei IP-Adressen und Hosts,
        /// die selbst ein öffentliches Suffix sind.
        /// </summary>
        public static string Ermitteln(string host)
        {
            var h = HostNormalisieren(host);
            if (h == null || IstIpAdresse(h)) return null;
            var labels = h.Split('.');
            int suffixLaenge = Liste.Value.SuffixLaenge(labels);
            // The host is itself a public suffix, so there is no registrable part.
            if (suffixLaenge >= labels.Length) return null;
            return string.Join(".", labels, labels.Length - suffixLaenge - 1, suffixLaenge + 1);
        }

        /// <summary>
        /// Ob zwei Hosts zusammengehören: gleiche IP-Adresse oder dieselbe
        /// registrierbare Domain.
        /// </summary>
        public static bool GleicheDomain(string hostA, string hostB)
        {
            var a = HostNormalisieren(hostA);
            var b = HostNormalisieren(hostB);
            if (a == null || b == null) return false;
            bool ipA = IstIpAdresse(a);
            bool ipB = IstIpAdresse(b);
            // IP addresses match only other IP addresses with identical normalised text. An IP
            // never matches a name.
            if (ipA || ipB) return ipA && ipB && string.Equals(a, b, StringComparison.Ordinal);
            var domainA = Ermitteln(a);
            // Two hosts that both lack a registrable domain do not match.
            return domainA != null && string.Equals(domainA, Ermitteln(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// Der Host einer Webadresse; eine Adresse ohne Schema wird als HTTPS-Adresse ausgelegt.
        /// </summary>
        public static string HostAusAdresse(string adresse)
        {
            if (string.IsNullOrWhiteSpace(adresse)) return null;
            string a = adresse.Trim();
            if (a.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                // Ohne Schema: keine Benutzerangabe, und ein Port besteht nur aus Ziffern.
                int schluss = a.IndexOf('/');
                var benutzeradresse = schluss < 0 ? a : a.Substring(0, schluss);
                // An '@' would turn the text before it into user info and change the host, so it
                // is refused.
                if (benutzeradresse.IndexOf('@') >= 0) return null;
                int portTrenner = benutzeradresse.LastIndexOf(':');
                // Bracketed IPv6 is skipped here because its colons are not a port separator.
                if (portTrenner >= 0 && !benutzeradresse.StartsWith("[", StringComparison.Ordinal))
                {
                    string port = benutzeradresse.Substring(portTrenner + 1);
                    // An empty port ("host:") and several colons ("a:b:c") are refused. For
                    // example, "example.com:8080/x" passes and "example.com:80a" returns null.
                    if (port.Length == 0 || benutzeradresse.IndexOf(':') != portTrenner) return null;
                    foreach (char c in port) if (c < '0' || c > '9') return null;
                }
                a = "https://" + a;
            }
            Uri uri;
            if (!Uri.TryCreate(a, UriKind.Absolute, out uri)) return null;
            // Other schemes, such as ftp, give null.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return HostNormalisieren(uri.Host);
        }

        /// <summary>
        /// Klein, IDN in ASCII, ohne Schlusspunkt; eckige Klammern um IPv6
        /// fallen. Ungültige Namen ergeben null.
        /// </summary>
        public static string HostNormalisieren(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            string h = host.Trim();
            // The brackets are stripped so IPAddress.TryParse sees the bare address.
            if (h.StartsWith("[", StringComparison.Ordinal) && h.EndsWith("]", StringComparison.Ordinal))
                h = h.Substring(1, h.Length - 2);
            // After stripping, any colon means IPv6, and the text must parse as IPv6 or the result
            // is null.
            if (h.IndexOf(':') >= 0)
            {
                // IPv6
                System.Net.IPAddress adresse;
                if (!System.Net.IPAddress.TryParse(h, out adresse) ||
                    adresse.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return null;
                return adresse.ToString().ToLowerInvariant();
            }
            // Only one trailing dot is removed. A second one leaves an empty label, which the
            // label check rejects.
            if (h.EndsWith(".", StringComparison.Ordinal)) h = h.Substring(0, h.Length - 1);
            if (h.Length == 0) return null;
            // IPv4 is rewritten into the text form of IPAddress and skips the name rules below.
            if (IstIpV4(h)) return System.Net.IPAddress.Parse(h).ToString();
            // These are the UTS 46 deviation characters, which the IDNA standards map differently.
            // Refusing them keeps one host from having two ASCII forms.
            if (h.IndexOfAny(Abweichend) >= 0) return null;
            string ascii = NachAscii(h.ToLowerInvariant());
            if (ascii == null) return null;
            foreach (var label in ascii.Split('.'))
            {
                // Each label must be 1 to 63 characters long and use only a-z, 0-9, '-' or '_'.
                if (label.Length == 0 || label.Length > 63) return null;
                foreach (char c in label)
                    if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                        return null;
            }
            return ascii;
        }

        /// <summary>
        /// Das Schema einer Adresse; eine Adresse ohne Schemaangabe gilt als HTTPS.
        /// </summary>
        public static string SchemaAusAdresse(string adresse)
        {
            if (HostAusAdresse(adresse) == null) return null;
            return adresse.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;
        }

        internal static bool IstIpAdresse(string normalisiert)
        {
            // Expects normalised input, where any colon can only come from IPv6.
            return normalisiert.IndexOf(':') >= 0 || IstIpV4(normalisiert);
        }

        private static bool IstIpV4(string h)
        {
            var teile = h.Split('.');
            if (teile.Length != 4) return false;
            foreach (var teil in teile)
            {
                if (teil.Length == 0 || teil.Length > 3) return false;
                foreach (char c in teil) if (c < '0' || c > '9') return false;
                if (int.Parse(teil, System.Globalization.CultureInfo.InvariantCulture) > 255) return false;
            }
            return true;
        }

        private static string NachAscii(string text)
        {
            // IdnMapping throws ArgumentException for invalid names, which becomes null.
            try { return new IdnMapping().GetAscii(text).ToLowerInvariant(); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The list is loaded once on first use, and concurrent first calls wait for it. If Laden
        /// throws, Lazy keeps that exception and rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<Regeln> Liste = new Lazy<Regeln>(Laden, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly char[] Abweichend = { 'ß', 'ẞ', 'ς', '\u200C', '\u200D' };

        private static Regeln Laden()
        {
            using (var ressource = typeof(RegistrierbareDomain).Assembly.GetManifestResourceStream(Ressource))
            {
                if (ressource == null) throw new InvalidOperationException("Public Suffix List fehlt als Ressource.");
                var regeln = new Regeln();
                using (var lesen = new System.IO.StreamReader(ressource, System.Text.Encoding.UTF8))
                {
                    string zeile;
                    while ((zeile = lesen.ReadLine()) != null) regeln.Aufnehmen(zeile);
                }
                return regeln;
            }
        }

        /// <summary>Die Regeln der Suffixliste, getrennt nach Normal-, Ausnahme- und Platzhalterregel.</summary>
        private sealed class Regeln
        {
            private readonly HashSet<string> _normal = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> _platzhalter = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> _ausnahme = new HashSet<string>(StringComparer.Ordinal);

            public void Aufnehmen(string zeile)
            {
                string t = zeile.Trim();
                // Only the first whitespace-free token of a line is a rule. Lines starting with
                // "//" are comments.
                if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal)) return;
                int leer = t.IndexOfAny(new[] { ' ', '\t' });
                if (leer > 0) t = t.Substring(0, leer);
                var ziel = _normal;
                // "!" marks an exception and "*." a wildcard, each stored without its prefix. All
                // rules are kept in lower-case ASCII so they match normalised hosts.
                if (t.StartsWith("!", StringComparison.Ordinal)) { ziel = _ausnahme; t = t.Substring(1); }
                else if (t.StartsWith("*.", StringComparison.Ordinal)) { ziel = _platzhalter; t = t.Substring(2); }
                string ascii = NachAscii(t.ToLowerInvariant());
                // Rules that fail IDN mapping are dropped.
                if (!string.IsNullOrEmpty(ascii)) ziel.Add(ascii);
            }

            /// <summary>Die Länge des öffentlichen Suffix nach der Public-Suffix-Logik.</summary>
            public int SuffixLaenge(string[] labels)
            {
                int n = labels.Length;
                for (int i = 0; i < n; i++)
                    if (_ausnahme.Contains(Ab(labels, i))) return n - i - 1;
                // The scan runs from the longest candidate, so the first hit is the longest
                // matching rule. A wildcard matches when the rest after label i is listed, and it
                // counts label i as well. For example, [a, b, ck] with "*.ck" gives 3-1=2.
                for (int i = 0; i < n; i++)
                {
                    if (_normal.Contains(Ab(labels, i))) return n - i;
                    if (i + 1 < n && _platzhalter.Contains(Ab(labels, i + 1))) return n - i;
                }
                // With no matching rule, the last label alone is the suffix.
                return 1;
            }

            private static string Ab(string[] labels, int start)
            {
                return string.Join(".", labels, start, labels.Length - start);
            }
        }
    }

    /// <summary>
    /// Welche Einträge des Tresors zur offenen Webseite passen.
    /// </summary>
    public static class SeitenAbgleich
    {
        /// <summary>Die Adresse eines Eintrags; ohne Schema als HTTPS.</summary>
        public static Uri EintragsAdresse(string webseite)
        {
            if (string.IsNullOrWhiteSpace(webseite)) return null;
            string a = webseite.Trim();
            // An entry without a scheme becomes https, so it only matches HTTPS pages.
            if (a.IndexOf("://", StringComparison.Ordinal) < 0) a = "https://" + a;
            Uri uri;
            if (!Uri.TryCreate(a, UriKind.Absolute, out uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            // Entries carrying user info never match.
            if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
            return uri;
        }

        /// <summary>Die Adresse der offenen Seite – ein anderes Schema als http/https ist nie eine Webseite.</summary>
        public static Uri SeitenAdresse(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return uri;
        }

        /// <summary>
        /// Ob ein Eintrag zur offenen Seite passt. Ein HTTPS-Eintrag verlangt eine
        /// HTTPS-Seite; verglichen wird die registrierbare Domain. Eine IP-Adresse oder ein
        /// Einzelname passt nur auf sich selbst (gleicher Host und Port).
        /// </summary>
        public static bool Passt(string webseite, string seitenUrl)
        {
            var eintrag = EintragsAdresse(webseite);
            var seite = SeitenAdresse(seitenUrl);
            if (eintrag == null || seite == null) return false;
            // An http entry matches both schemes, and an https entry matches only https pages.
            if (eintrag.Scheme == Uri.UriSchemeHttps && seite.Scheme != Uri.UriSchemeHttps) return false;
            var hostEintrag = RegistrierbareDomain.HostNormalisieren(UnicodeHost(eintrag));
            var hostSeite = RegistrierbareDomain.HostNormalisieren(UnicodeHost(seite));
            if (hostEintrag == null || hostSeite == null) return false;
            if (IstAdresseOderEinzelname(hostEintrag) || IstAdresseOderEinzelname(hostSeite))
                return hostEintrag == hostSeite && eintrag.Port == seite.Port;
            // Otherwise the port is ignored and only the registrable domain counts.
            return RegistrierbareDomain.GleicheDomain(hostEintrag, hostSeite);
        }

        private static string UnicodeHost(Uri uri)
        {
            return uri.Host;
        }

        private static bool IstAdresseOderEinzelname(string normalisierterHost)
        {
            return RegistrierbareDomain.IstIpAdresse(normalisierterHost) ||
                normalisierterHost.IndexOf('.') < 0;
        }

        /// <summary>Die Anmeldeeinträge des Tresors, die zur offenen Seite passen, nach Titel geordnet.</summary>
        public static IReadOnlyList<WelraNo.Tresore.Eintrag> Treffer(WelraNo.Tresore.Tresor tresor, string seitenUrl)
        {
            if (tresor == null) throw new ArgumentNullException(nameof(tresor));
            // Only login entries count, and they are ordered by title in the current culture,
            // ignoring case.
            return tresor.Eintraege()
                .Where(e => e.Art == WelraNo.Tresore.EintragsArt.Anmeldung && Passt(e.Webseite, seitenUrl))
                .OrderBy(e => e.Titel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}
