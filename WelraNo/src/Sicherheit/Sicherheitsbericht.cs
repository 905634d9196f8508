using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WelraNo.Tresore;

namespace WelraNo.Sicherheit
{
    /// <summary>Prüft die Einträge im geöffneten Tresor und sammelt die Sicherheitsbefunde.</summary>
    public static class Sicherheitsbericht
    {
        /// <summary>
        /// Erstellt die Liste der Befunde für den geöffneten Tresor.
        /// <paramref name="datenlecks"/> ordnet Eintrag-Kennungen ihre Fundstellenzahl in
        /// bekannten Datenlecks zu; ohne diese Zahlen entfällt der Datenleck-Befund.
        /// </summary>
        public static List<Befund> Erstellen(
            Tresore.Tresor tresor, BerichtOptionen optionen, DateTime jetztUtc,
            IDictionary<string, long> datenlecks = null)
        {
            // A missing vault is an error, but missing options fall back to the defaults of
            // BerichtOptionen.
            if (tresor == null)
            {
                throw new ArgumentNullException("tresor");
            }
            if (optionen == null)
            {
                optionen = new BerichtOptionen();
            }

            var befunde = new List<Befund>();
            // Ignored entries are left out of both passes, so they never count as a partner in a
            // reused-password finding.
            var eintraege = tresor.Eintraege().Where(e => !e.BerichtIgnorieren).ToList();

            // Schlüssel für die Vergleiche. Der HMAC-Fingerabdruck gilt nur für
            // diesen Bericht und wird nirgends gespeichert; gleiche Passwörter
            // ergeben innerhalb des Berichts denselben Wert.
            var schluessel = new byte[32];
            using (var zufall = RandomNumberGenerator.Create())
                zufall.GetBytes(schluessel);
            var hashNachEintrag = new Dictionary<Eintrag, string>();
            var eintraegeNachHash = new Dictionary<string, List<Eintrag>>();
            try
            {
                foreach (var e in eintraege)
                {
                    // All fingerprints are collected before the checks run, because the reuse
                    // check for one entry needs the groups of entries that come later in the list.
                    var h = PasswortHash(e, schluessel);
                    hashNachEintrag[e] = h;
                    // Entries without a password keep null here and join no group. The second pass
                    // only looks them up when a password exists, so null never becomes a
                    // dictionary key.
                    if (h == null)
                        continue;
                    List<Eintrag> gruppe;
                    if (!eintraegeNachHash.TryGetValue(h, out gruppe))
                        eintraegeNachHash[h] = gruppe = new List<Eintrag>();
                    gruppe.Add(e);
                }
                foreach (var e in eintraege)
                {
                    bool hatPasswort = false;
                    using (var pw = e.LiesGeschuetzt("Password"))
                    {
                        hatPasswort = !pw.IstLeer;
                        if (hatPasswort)
                        {
                            // Schwach.
                            var staerke = StaerkePruefung.Bewerten(pw);
                            if (staerke.Stufe == Staerke.Schwach)
                                befunde.Add(new Befund(e, BefundArt.Schwach,
                                    "Schwaches Passwort. " + staerke.Hinweis));
                        }
                    } // Klartext direkt wieder aus dem Heap

                    if (hatPasswort)
                    {
                        // Doppelt: gleicher Hash in einem anderen Eintrag.
                        List<Eintrag> gleiche;
                        // A group of one means only this entry has that password.
                        if (eintraegeNachHash.TryGetValue(hashNachEintrag[e], out gleiche) && gleiche.Count > 1)
                        {
                            // The entry itself and any other object with the same Kennung are left
                            // out, and at most three titles are listed.
                            var andere = string.Join(", ", gleiche.Where(x => !ReferenceEquals(x, e)
                                    && x.Kennung != e.Kennung)
                                .Select(x => string.IsNullOrEmpty(x.Titel) ? "(ohne Titel)" : x.Titel)
                                .Take(3));
                            // With five entries sharing one password, each finding names three
                            // others and adds " und weitere", since Count counts the entry itself.
                            befunde.Add(new Befund(e, BefundArt.Doppelt,
                                "Dasselbe Passwort wie: " + andere
                                    + (gleiche.Count > 4 ? " und weitere" : "") + "."));
                        }

                        // Alt.
                        if (optionen.AlterGrenzeTage > 0)
                        {
                            var seit = PasswortSeit(e);
                            // Floor counts 29.9 days as 29. A change time later than jetztUtc
                            // gives a negative count and no finding.
                            var tage = (int)Math.Floor((jetztUtc - seit).TotalDays);
                            if (tage >= optionen.AlterGrenzeTage)
                                befunde.Add(new Befund(e, BefundArt.Alt,
                                    "Passwort seit " + tage.ToString(CultureInfo.CurrentCulture)
                                        + " Tagen nicht geändert."));
                        }

                        // Datenleck. Die Stellenzahl kommt von außen; ohne Liste kein Befund.
                        long stellen;
                        // A count of zero or less gives no finding, just like a missing key.
                        if (datenlecks != null && datenlecks.TryGetValue(e.Kennung, out stellen) && stellen > 0)
                            befunde.Add(new Befund(e, BefundArt.Datenleck,
                                "Passwort in bekannten Datenlecks gefunden ("
                                    + stellen.ToString("N0", CultureInfo.CurrentCulture) + " Mal)."));
                    }

                    // Adressen.
                    if (NichtHttps(e.Webseite) && !IstLokaleAdresse(e.Webseite))
                        befunde.Add(new Befund(e, BefundArt.KeinHttps,
                            "Webadresse ohne https: " + e.Webseite.Trim()));

                    // Expired and expiring soon exclude each other. A lead of 0 turns off the
                    // early warning. With a lead of 14 days, an expiry 10 days ahead is reported
                    // as LaeuftBald.
                    if (e.Ablaeuft)
                    {
                        var ab = e.AblaufAm;
                        // The expiry is compared with a UTC instant and converted to local time
                        // only for the message.
                        if (ab <= jetztUtc)
                            befunde.Add(new Befund(e, BefundArt.Abgelaufen,
                                "Abgelaufen am " + ab.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + "."));
                        else if (optionen.AblaufVorlaufTage > 0 && ab <= jetztUtc.AddDays(optionen.AblaufVorlaufTage))
                            befunde.Add(new Befund(e, BefundArt.LaeuftBald,
                                "Läuft am " + ab.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + " ab."));
                    }
                }
            }
            finally
            {
                // Runs even if a check throws, so the per-report key and the fingerprint maps are
                // always wiped.
                Array.Clear(schluessel, 0, schluessel.Length);
                hashNachEintrag.Clear();
                eintraegeNachHash.Clear();
            }
            return befunde;
        }

        /// <summary>Ob ein Eintrag abgelaufen ist (Ablaufdatum fehlt → nicht).</summary>
        public static bool IstAbgelaufen(Eintrag e, DateTime jetztUtc)
        {
            // Uses the same rule as the report: an expiry exactly at jetztUtc already counts as
            // expired.
            return e.Ablaeuft && e.AblaufAm <= jetztUtc;
        }

        /// <summary>
        /// Ob die Adresse ein Schema hat und dieses nicht https ist. Adressen ohne
        /// Schema zählen nicht dazu. Ob die Adresse lokal ist, klärt
        /// IstLokaleAdresse.
        /// </summary>
        public static bool NichtHttps(string adresse)
        {
            if (string.IsNullOrWhiteSpace(adresse))
                return false;
            var text = adresse.Trim();
            var ende = text.IndexOf("://", StringComparison.Ordinal);
            if (ende <= 0)
                return false;
            var schema = text.Substring(0, ende);
            // A prefix with other characters, such as a space, is not taken as a scheme.
            foreach (var c in schema)
                if (!char.IsLetterOrDigit(c) && c != '+' && c != '-' && c != '.')
                    return false;
            return !string.Equals(schema, "https", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ob die Adresse auf den eigenen Rechner oder das eigene Netz zeigt.
        /// Dort ist http hinnehmbar. Dazu gehören localhost, Rechnernamen ohne
        /// Domain (nas, keepass), die Endungen .local, .localhost, .lan, .home.arpa,
        /// .internal und .fritz.box sowie Loopback, die privaten Adressen nach
        /// RFC 1918, Link-local (169.254.0.0/16, fe80::/10), Site-local und
        /// ULA (fc00::/7, RFC 4193).
        /// </summary>
        public static bool IstLokaleAdresse(string adresse)
        {
            var uri = AlsUri(adresse);
            if (uri == null)
                return false;
            // The trailing dot is removed so "nas." and "nas" are treated alike. Lowercase makes
            // the ordinal suffix test case-insensitive.
            var host = uri.Host.TrimEnd('.').ToLowerInvariant();
            if (host.Length == 0)
                return false;

            IPAddress ip;
            // Uri.Host wraps IPv6 literals in brackets, and TryParse needs them removed.
            if (IPAddress.TryParse(host.Trim('[', ']'), out ip))
            {
                if (IPAddress.IsLoopback(ip))
                    return true;
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    var bytes = ip.GetAddressBytes();
                    // Masking with 0xFE matches both fc and fd as the first byte, which is
                    // fc00::/7.
                    return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (bytes[0] & 0xFE) == 0xFC;
                }
                var v4 = ip.GetAddressBytes();
                // Covers 10/8, 127/8, 172.16 to 172.31, 192.168/16 and 169.254/16.
                return v4[0] == 10 || v4[0] == 127
                    || (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31)
                    || (v4[0] == 192 && v4[1] == 168)
                    || (v4[0] == 169 && v4[1] == 254);
            }

            // A name without any dot, such as "nas", counts as local.
            if (host == "localhost" || host.IndexOf('.') < 0)
                return true;
            foreach (var suffix in new[] { ".local", ".localhost", ".lan", ".home.arpa", ".internal", ".fritz.box" })
                if (host.EndsWith(suffix, StringComparison.Ordinal) || host == suffix.Substring(1))
                    return true;
            return false;
        }

        /// <summary>
        /// Adresse der standardisierten Passwort-Wechselseite
        /// (/.well-known/change-password), null wenn eine Adresse
        /// nicht gebildet werden kann. Keine Prüfung, ob sie antwortet.
        /// </summary>
        public static string AenderungsAdresse(string webseite)
        {
            var uri = AlsUri(webseite);
            if (uri == null || uri.Host.Length == 0 || IstLokaleAdresse(webseite))
                return null;
            return "https://" + uri.Host
                + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture))
                + "/.well-known/change-password";
        }

        /// <summary>Die https-Form einer http-Adresse, null sonst.</summary>
        public static string HttpsAdresse(string webseite)
        {
            if (string.IsNullOrWhiteSpace(webseite))
                return null;
            var text = webseite.Trim();
            if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return null;
            return "https://" + text.Substring(7);
        }

        /// <summary>
        /// Die Adresse als http- oder https-Uri. Fehlt das Schema, wird https angenommen,
        /// so wie ein Browser in der Adresszeile ergänzen würde.
        /// </summary>
        private static Uri AlsUri(string adresse)
        {
            if (string.IsNullOrWhiteSpace(adresse))
                return null;
            var text = adresse.Trim();
            // With no "://", https is prepended so "example.org/login" still parses. Any scheme
            // other than http or https gives null.
            if (text.IndexOf("://", StringComparison.Ordinal) < 0)
                text = "https://" + text;
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri))
                return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return null;
            return uri;
        }

        /// <summary>
        /// Seit wann das aktuelle Passwort gilt: Änderungszeitpunkt des Eintrags oder
        /// der des ältesten Verlaufsschritts, der ohne Unterbrechung bis heute schon
        /// das aktuelle Passwort hatte. Wird das Passwort entfernt und später wieder eingesetzt,
        /// leitet sich das Alter erst ab der letzten Einsetzung her.
        /// </summary>
        public static DateTime PasswortSeit(Eintrag e)
        {
            // The entry's own change time is used when no history step matches the current
            // password.
            var seit = e.GeaendertAm;
            var verlauf = e.Verlauf.ToList();
            using (var aktuell = e.LiesGeschuetzt("Password"))
            {
                // Vom jüngsten Verlaufsschritt rückwärts, bis einer ein anderes
                // Passwort hatte.
                for (var i = verlauf.Count - 1; i >= 0; i--)
                {
                    bool anders;
                    using (var alt = verlauf[i].LiesGeschuetzt("Password"))
                        anders = !alt.GleichWie(aktuell);
                    if (!anders)
                    {
                        seit = verlauf[i].GeaendertAm;
                        continue;
                    }
                    break;
                }
            }
            return seit;
        }

        /// <summary>HMAC-SHA256 des Eintragspasswortes, null wenn keines hinterlegt ist.</summary>
        private static string PasswortHash(Eintrag e, byte[] schluessel)
        {
            using (var pw = e.LiesGeschuetzt("Password"))
            {
                if (pw.IstLeer)
                    return null;
                // The plain bytes are cleared in finally even if hashing throws.
                var bytes = pw.KlarBytes();
                try
                {
                    using (var hmac = new HMACSHA256(schluessel))
                    {
                        var ergebnis = hmac.ComputeHash(bytes);
                        var sb = new StringBuilder(ergebnis.Length * 2);
                        foreach (var b in ergebnis)
                            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                        // 32 bytes give 64 lowercase hex characters, used as a dictionary key.
                        return sb.ToString();
                    }
                }
                finally
                {
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
