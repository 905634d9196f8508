/*
 * Fetches a web address and returns its readable text, or null together with a German reason. Lies
 * validates the address with Kann, sends one GET with a time limit, Windows credentials bound to
 * the original server through NurAnServer and an abort hook on the cancellation token, then checks
 * the final address with Anmeldeseite and the size before Lesen collects the body. By content type
 * the bytes go through Dekodieren and HtmlZuText, through Dekodieren alone for other text, or to
 * DateiLesen, which hands a temporary file to Textauszug. The static Zeitlimit is shared by all
 * calls and read when a request starts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PribeNex
{
    /// <summary>
    /// Text von Webseiten. HTML wird zu reinem Text, Textantworten werden dekodiert,
    /// ein Dokument zum Herunterladen (PDF, Word, Excel, Bild) geht über eine temporäre
    /// Datei an den Textauszug. Eine Weiterleitung auf eine Anmeldeseite wird erkannt.
    /// 
    /// Der Aufruf blockiert und gehört auf einen Arbeitsfaden.
    /// </summary>
    public static class Webseitentext
    {
        /// <summary>Bis hierhin wird die Antwort gelesen. Danach bricht die Verbindung ab.</summary>
        public const long HoechsteBytes = 52428800L; // 50 MB

        /// <summary>
        /// Zeitlimit einer Seite, gilt für den Verbindungsaufbau bis zur Antwort und für
        /// das Lesen danach.
        /// </summary>
        public static TimeSpan Zeitlimit = TimeSpan.FromSeconds(20);

        /// <summary>Ob eine Adresse lesbar ist: Webadresse mit nur http oder https.</summary>
        public static bool Kann(string adresse)
        {
            // Surrounding spaces are ignored and null counts as empty; relative addresses and
            // other schemes such as ftp or file give false.
            return Uri.TryCreate((adresse ?? "").Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Host und Pfad der Anmeldeseite, zu der die Anfrage weitergeleitet wurde; null, wenn
        /// keine solche Weiterleitung vorliegt.
        /// </summary>
        public static string Anmeldeseite(Uri gefragt, Uri angekommen)
        {
            if (gefragt == null || angekommen == null)
                return null;
            // Same host, path and port as requested means no redirect worth reporting, even if the
            // query changed; case and escaping are ignored.
            if (Uri.Compare(gefragt, angekommen, UriComponents.Host | UriComponents.Path | UriComponents.StrongPort,
                            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                return null;

            string host = angekommen.Host ?? "";
            bool andereDomain = !string.Equals(host, gefragt.Host ?? "", StringComparison.OrdinalIgnoreCase);
            // Host prefixes and an adfs substring mark typical sign-in hosts; they only count
            // together with a change of domain.
            bool anmeldungsHost = host.StartsWith("login.", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("id.", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("auth.", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("sso.", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("accounts.", StringComparison.OrdinalIgnoreCase)
                || host.IndexOf("adfs", StringComparison.OrdinalIgnoreCase) >= 0;
            // Example: a redirect to another host starting with login. returns host plus path; a
            // redirect on the same host to /signin?next=… also does, since the path matches and
            // the query has a return parameter; the same host with /signin but no return
            // parameter, or another domain with neither sign-in host nor sign-in path, returns
            // null.
            bool anmeldungsPfad = AnmeldePfad.IsMatch(angekommen.AbsolutePath);
            bool rueckruf = Ruecksprung.IsMatch(angekommen.Query ?? "");

            // Eine andere Domain zählt nur mit Anmelde-Host oder Anmeldepfad; sonst braucht
            // der Anmeldepfad einen Rücksprung-Parameter.
            if (!(andereDomain && (anmeldungsHost || anmeldungsPfad)) && !(anmeldungsPfad && rueckruf))
                return null;
            // The query is left out, so the reason shows where the sign-in happens without its
            // parameters.
            return host + angekommen.AbsolutePath;
        }

        /// <summary>
        /// Seitentext einer Webadresse, bereinigt. Der Grund erklärt, warum nichts kam; die
        /// Entscheidung trifft der Aufrufer, der den Fehler in der Vorschau nennen muss.
        /// </summary>
        /// <param name="adresse">ein Link mit http oder https.</param>
        /// <param name="abbruch">bricht die laufende Anfrage ab, sobald er gesetzt wird.</param>
        public static string Lies(string adresse, CancellationToken abbruch, out string grund)
        {
            grund = null;
            if (!Kann(adresse)) { grund = "Keine Webadresse (http oder https): " + adresse; return null; }
            // A token cancelled before any network work throws instead of returning a reason.
            abbruch.ThrowIfCancellationRequested();

            // Adds TLS 1.2 to the process-wide ServicePointManager setting, so every later request
            // in the process is affected; a runtime that rejects the value keeps its default.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (NotSupportedException) { } // nicht jede Laufzeitumgebung kennt TLS 1.2 zum Angeben

            var anfrage = (HttpWebRequest)WebRequest.Create(adresse.Trim());
            anfrage.Method = "GET";
            anfrage.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) PribeNex-Webseitentext";
            anfrage.Accept = "text/html,application/xhtml+xml,text/plain,application/pdf,*/*;q=0.8";
            anfrage.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Eine halb offene Verbindung hielte den Leseaufruf sonst auf unbestimmte Zeit
            // fest. Das Zeitlimit wirkt auf die Verbindung bis zur Antwort und den Lesevorgang
            // danach.
            anfrage.Timeout = anfrage.ReadWriteTimeout = (int)Zeitlimit.TotalMilliseconds;
            // Intranetseiten mit Windows-Anmeldung sind häufig; die Windows-Anmeldedaten gehen
            // aber nur an den angefragten Server, nicht an einen, zu dem weitergeleitet wird.
            anfrage.Credentials = new NurAnServer(anfrage.RequestUri);
            // Redirects are followed automatically; ResponseUri then holds the final address that
            // Anmeldeseite compares.
            anfrage.AllowAutoRedirect = true;

            byte[] daten;
            string typ, zeichensatz, zieldatei;
            // Setzt der Aufrufer den Abbruch, wird die laufende Anfrage abgebrochen.
            using (var ablauf = abbruch.Register(() => { try { anfrage.Abort(); } catch (Exception) { } }))
            {
                // While this block runs, cancelling the token aborts the request; the registration
                // is disposed when the block ends, and errors from Abort are swallowed because the
                // request may already be finished.
                try
                {
                    using (var antwort = (HttpWebResponse)anfrage.GetResponse())
                    {
                        // Compared with the trimmed original, the same string that created the
                        // request.
                        string anmeldung = Anmeldeseite(new Uri(adresse.Trim()), antwort.ResponseUri);
                        if (anmeldung != null)
                        {
                            grund = "Die Seite verlangt eine Anmeldung (weitergeleitet zu " + anmeldung
                                  + "). Ohne Anmeldung lässt sich ihr Text nicht lesen.";
                            return null;
                        }
                        typ = (antwort.ContentType ?? "").ToLowerInvariant();
                        zeichensatz = antwort.CharacterSet;
                        zieldatei = antwort.ResponseUri?.AbsolutePath ?? "";
                        // ContentLength is -1 when the server sends no length, so this check only
                        // catches declared sizes; Lesen enforces the limit while reading. Example:
                        // 60,000,000 declared bytes report "57 MB, höchstens 50 MB" by integer
                        // division.
                        if (antwort.ContentLength > HoechsteBytes)
                        {
                            grund = "Die Antwort ist zu groß (" + (antwort.ContentLength / 1048576) + " MB, höchstens "
                                  + (HoechsteBytes / 1048576) + " MB).";
                            return null;
                        }
                        // On null, Lesen has already set grund.
                        daten = Lesen(antwort.GetResponseStream(), abbruch, out grund);
                        if (daten == null) return null;
                    }
                }
                catch (WebException fehler)
                {
                    // An abort caused by the token surfaces as WebException or IOException;
                    // rethrowing as OperationCanceledException keeps cancellation from being
                    // reported as a load error.
                    abbruch.ThrowIfCancellationRequested();
                    grund = Fehlertext(fehler);
                    return null;
                }
                catch (IOException ende)
                {
                    abbruch.ThrowIfCancellationRequested();
                    grund = "Die Verbindung brach ab: " + ende.Message;
                    return null;
                }
            }

            // The type is lowercased, so "text/HTML; charset=…" and application/xhtml+xml both
            // take the HTML path; a response without a type is treated as HTML only if its start
            // looks like a page, otherwise it ends in DateiLesen.
            if (typ.Contains("html") || (typ.Length == 0 && SiehtAusWieHtml(daten)))
                return Textauszug.Bereinigen(HtmlZuText(Dekodieren(daten, zeichensatz, html: true)));
            if (typ.StartsWith("text/", StringComparison.Ordinal))
                return Textauszug.Bereinigen(Dekodieren(daten, zeichensatz, html: false));
            // Everything else, such as PDF or images, is read through a temporary file.
            return DateiLesen(daten, typ, zieldatei, abbruch, out grund);
        }

        /// <summary>
        /// Liest den Strom bis zur HoechsteBytes-Grenze; wird sie überschritten, kommt null
        /// mit dem Grund zurück.
        /// </summary>
        private static byte[] Lesen(Stream strom, CancellationToken abbruch, out string grund)
        {
            grund = null;
            using (var sammler = new MemoryStream())
            {
                var puffer = new byte[81920];
                int n;
                while ((n = strom.Read(puffer, 0, puffer.Length)) > 0)
                {
                    abbruch.ThrowIfCancellationRequested();
                    sammler.Write(puffer, 0, n);
                    // The limit is checked after each chunk, so up to one 81920-byte buffer beyond
                    // HoechsteBytes is held before null returns. The token is checked only between
                    // reads; a blocking Read ends through the abort hook or the read timeout.
                    if (sammler.Length > HoechsteBytes)
                    {
                        grund = "Die Antwort ist zu groß (mehr als " + (HoechsteBytes / 1048576) + " MB).";
                        return null;
                    }
                }
                return sammler.ToArray();
            }
        }

        /// <summary>
        /// A response with a status maps to a text by code, e.g. 410 gives "Die Seite gibt es nicht
        /// (mehr) (410)."; without a response the WebExceptionStatus picks the text.
        /// </summary>
        private static string Fehlertext(WebException ex)
        {
            var antwort = ex.Response as HttpWebResponse;
            if (antwort != null)
            {
                int code = (int)antwort.StatusCode;
                if (code == 401 || code == 403) return "Die Seite verlangt eine Anmeldung oder verweigert den Zugriff (" + code + ").";
                if (code == 404 || code == 410) return "Die Seite gibt es nicht (mehr) (" + code + ").";
                return "Der Server antwortet mit Fehler " + code + " (" + antwort.StatusDescription + ").";
            }
            switch (ex.Status)
            {
                // Uses the current Zeitlimit in whole seconds, truncated, so the message matches
                // the limit in effect.
                case WebExceptionStatus.Timeout: return "Keine Antwort innerhalb von " + (int)Zeitlimit.TotalSeconds + " Sekunden.";
                case WebExceptionStatus.NameResolutionFailure: return "Den Server gibt es nicht oder dieser Rechner hat keine Internetverbindung.";
                case WebExceptionStatus.ConnectFailure: return "Der Server ist nicht erreichbar.";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "Die sichere Verbindung (Zertifikat) wurde abgelehnt.";
                default: return "Die Seite ließ sich nicht laden: " + ex.Message;
            }
        }

        /// <summary>
        /// Antwort, die ein Dokument zum Herunterladen ist: in eine temporäre Datei schreiben
        /// und über den Textauszug lesen. Die Endung kommt aus dem Inhaltstyp, sonst aus
        /// dem Pfad der Adresse.
        /// </summary>
        private static string DateiLesen(byte[] daten, string typ, string endpunkt, CancellationToken abbruch, out string grund)
        {
            grund = null;
            // Parameters after ";" are dropped before the lookup, e.g. "application/pdf; name=a"
            // gives application/pdf.
            string art = typ.Split(';')[0].Trim();
            if (!EndungJeTyp.TryGetValue(art, out string endung))
            {
                // An unlisted type falls back to the extension of the final address path after
                // unescaping; a malformed escape gives no extension. Path.GetExtension includes
                // the dot, like the table values.
                try { endung = Path.GetExtension(Uri.UnescapeDataString(endpunkt)); }
                catch (ArgumentException) { endung = ""; }
            }
            // Textauszug.Kann gets a name made of x plus the extension, so only the extension
            // decides.
            if (string.IsNullOrEmpty(endung) || !Textauszug.Kann("x" + endung))
            {
                grund = "Für diesen Inhalt gibt es keinen Textleser (" + (art.Length > 0 ? art : "unbekannter Typ") + ").";
                return null;
            }
            // A new GUID in the name keeps parallel calls apart; the extension is kept so
            // Textauszug can choose its reader by it.
            var pfad = Path.Combine(Path.GetTempPath(), "Webseitentext-" + Guid.NewGuid().ToString("N") + endung);
            // Cancellation passes through unchanged; every other failure becomes a reason, and the
            // finally block deletes the file in every case, ignoring delete errors.
            try
            {
                File.WriteAllBytes(pfad, daten);
                return Textauszug.Lies(pfad, abbruch);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { grund = "Die verlinkte Datei ließ sich nicht lesen: " + ex.Message; return null; }
            finally { try { File.Delete(pfad); } catch (Exception) { } }
        }

        /// <summary>Beginnt die Antwort wie eine Seite, obwohl der Server keinen Typ nannte?</summary>
        private static bool SiehtAusWieHtml(byte[] daten)
        {
            // Only the first 512 bytes are examined, as ASCII, after leading whitespace and
            // without regard to case.
            string anfang = Encoding.ASCII.GetString(daten, 0, Math.Min(daten.Length, 512)).TrimStart().ToLowerInvariant();
            return anfang.StartsWith("<!doctype html", StringComparison.Ordinal) || anfang.StartsWith("<html", StringComparison.Ordinal);
        }

        /// <summary>
        /// Zeichen aus den Bytes der Antwort. Reihenfolge: Bytereihenfolgen-Markierung,
        /// in HTML eine meta-charset-Angabe aus den ersten 4 KB, danach die
        /// Zeichensatzangabe der Antwort, zuletzt UTF-8.
        /// </summary>
        private static string Dekodieren(byte[] daten, string zeichensatz, bool html)
        {
            Encoding kod = null;
            // A UTF-8 mark wins over any declared charset.
            if (daten.Length >= 3 && daten[0] == 0xEF && daten[1] == 0xBB && daten[2] == 0xBF)
                kod = Encoding.UTF8;
            if (kod == null && html)
            {
                var vorlauf = Encoding.ASCII.GetString(daten, 0, Math.Min(daten.Length, 4096));
                // The meta tag is searched in an ASCII view of the first 4096 bytes; the pattern
                // matches both charset="…" and the content="text/html; charset=…" form, capturing
                // letters, digits, underscore and hyphen.
                var m = Regex.Match(vorlauf, @"<meta[^>]+charset\s*=\s*[""']?([\w\-]+)", RegexOptions.IgnoreCase);
                // An unknown name makes Kodierung return null, so the response charset and then
                // UTF-8 are still tried.
                if (m.Success) kod = Kodierung(m.Groups[1].Value);
            }
            if (kod == null && !string.IsNullOrWhiteSpace(zeichensatz))
                kod = Kodierung(zeichensatz);
            return (kod ?? Encoding.UTF8).GetString(daten);
        }

        private static Encoding Kodierung(string name)
        {
            // Surrounding quotes, as in a quoted charset value, are trimmed; Encoding.GetEncoding
            // throws ArgumentException for unknown names, which becomes null.
            try { return Encoding.GetEncoding(name.Trim().Trim('"')); }
            catch (ArgumentException) { return null; }
        }

        // -------------------- HTML in Text --------------------

        private static readonly System.Collections.Generic.Dictionary<string, string> EndungJeTyp = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "application/pdf", ".pdf" },
            { "application/msword", ".doc" },
            { "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ".docx" },
            { "application/vnd.ms-excel", ".xls" },
            { "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx" },
            { "application/vnd.openxmlformats-officedocument.presentationml.presentation", ".pptx" },
            { "text/csv", ".csv" },
            { "image/jpeg", ".jpg" }, { "image/png", ".png" }, { "image/gif", ".gif" }, { "image/bmp", ".bmp" }, { "image/tiff", ".tif" },
        };

        /// <summary>
        /// Removes hidden elements with their whole content, plus comments; the backreference makes
        /// the closing tag match the opening name, and lazy matching stops at the first such close.
        /// The head goes here too, which is why HtmlZuText takes the title first.
        /// </summary>
        private static readonly Regex Unsichtbar = new Regex(@"<(script|style|noscript|svg|template|iframe|head|nav)\b[^>]*>.*?</\1\s*>|<!--.*?-->",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// Line breaks, closing block tags and hr become newlines; the \b keeps a tag such as
        /// &lt;/param&gt; from counting as &lt;/p&gt;.
        /// </summary>
        private static readonly Regex Block = new Regex(@"<\s*(br|/p|/div|/li|/tr|/h[1-6]|/section|/article|/header|/footer|/table|/ul|/ol|/blockquote|/pre|hr)\b[^>]*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Closing td and th tags become tabs so cell contents stay apart.
        /// </summary>
        private static readonly Regex Zelle = new Regex(@"<\s*/t[dh]\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Any remaining tag becomes a space, so words from adjacent inline elements do not merge.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex Titel = new Regex(@"<title[^>]*>(.*?)</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        // Pfadteile, die auf eine Anmeldeseite deuten
        private static readonly Regex AnmeldePfad = new Regex(@"(^|[/._-])(login|log-in|signin|sign-in|sign_in|anmelden|anmeldung|auth|authorize|oauth2?|sso|saml|adfs)([/._?-]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Abfrageparameter, mit denen eine Anmeldeseite zur ursprünglichen Seite zurückführt
        private static readonly Regex Ruecksprung = new Regex(@"[?&](next|return_?url|returnto|redirect(_uri|_url|to)?|continue|dest|destination|target|service|goto|from)=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// HTML zu reinem Text: Skripte, Stile, Kopf, Navigation und Kommentare fallen weg,
        /// Blockelemente enden mit einem Zeilenumbruch, Tabellenzellen trennen sich durch
        /// einen Tabulator, damit eine Kennzahl nicht mit dem Wort davor verschmilzt.
        /// Der Seitentitel steht vorn; gleiche Zeilen hintereinander kommen nur einmal.
        /// </summary>
        public static string HtmlZuText(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;

            // Der Titel sagt oft, wie die Seite heißt; er steht im Kopf, der sonst wegfällt
            var m = Titel.Match(html);
            // Tags inside the title are removed and entities decoded; without a title the string
            // is empty and no title line is added.
            string titel = m.Success ? WebUtility.HtmlDecode(Tag.Replace(m.Groups[1].Value, " ")).Trim() : "";

            // Order matters: hidden blocks go first so their content never becomes text, block and
            // cell ends are replaced before the general tag pass would erase them, and entities
            // are decoded last so an encoded &lt; in text is not taken for a tag.
            string t = Unsichtbar.Replace(html, " ");
            t = Block.Replace(t, "\n");
            t = Zelle.Replace(t, "\t");
            t = Tag.Replace(t, " ");
            t = WebUtility.HtmlDecode(t);

            var zeilen = new System.Collections.Generic.List<string>();
            if (titel.Length > 0) zeilen.Add(titel);
            foreach (var roh in t.Split('\n'))
            {
                // Runs of spaces, tabs and no-break spaces collapse to one space, so a cell tab
                // ends up as a space too; example: "<td>Umsatz</td><td>42</td></tr>" becomes the
                // line "Umsatz 42".
                var z = Regex.Replace(roh, @"[ \t\u00A0]+", " ").Trim();
                // Only adjacent duplicates are dropped, including a first body line equal to the
                // title; repeats further apart stay.
                if (z.Length > 0 && (zeilen.Count == 0 || zeilen[zeilen.Count - 1] != z)) zeilen.Add(z);
            }
            return string.Join("\n", zeilen);
        }

        /// <summary>Die Windows-Anmeldedaten, nur für Adressen auf dem einen Server.</summary>
        private sealed class NurAnServer : ICredentials
        {
            private readonly Uri server;

            public NurAnServer(Uri server) { this.server = server; }

            public NetworkCredential GetCredential(Uri uri, string authType)
            {
                // Scheme, host and port must match the original request; a redirect to another
                // server, or from http to https on the same host, gets no credentials.
                return Uri.Compare(uri, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
                    ? CredentialCache.DefaultNetworkCredentials : null;
            }
        }
    }
}
