/*
 * Turns a parsed CSV file, given as rows of cells, into an import preview. It does this by picking
 * a header row, taking the format from the caller or guessing it from the header names, and
 * mapping each column to an import target through a per-format table. Headers that look like
 * Norton exports are handed to NortonImport. The other members help while entries are written:
 * they resolve or create group paths in the vault's XML tree, apply TOTP text, set the favourite
 * flag and fill timestamps from Unix or text dates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.Import
{
    /// <summary>
    /// Eintragslisten aus Webbrowsern (Chrome, Edge, Firefox) und Passwortmanagern
    /// (Bitwarden, KeePass / KeePassXC) — Formatwahl hat Vorrang vor der Namenserkennung.
    /// </summary>
    public static class CsvImport
    {
        /// <summary>
        /// Reads the arguments as alternating name/target pairs, so a trailing name without a
        /// target makes paare[i + 1] throw. A repeated name overwrites the earlier one, and lookups
        /// ignore case, so "URL" matches "url".
        /// </summary>
        internal static Dictionary<string, ImportZiel> Tabelle(params object[] paare)
        {
            var z = new Dictionary<string, ImportZiel>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < paare.Length; i += 2)
                z[(string) paare[i]] = (ImportZiel) paare[i + 1];
            return z;
        }

        /// <summary>
        /// Erkennen(format, spalte) also falls back to this table for any format without its own
        /// table. Both "note" and "notes" map to the notes field.
        /// </summary>
        private static readonly Dictionary<string, ImportZiel> Chrome = Tabelle(
            "name", ImportZiel.Titel, "url", ImportZiel.Webseite,
            "username", ImportZiel.Benutzer, "password", ImportZiel.Passwort,
            "note", ImportZiel.Notizen, "notes", ImportZiel.Notizen);

        /// <summary>
        /// Has no title column, and its time columns are later converted by Zeit.
        /// </summary>
        private static readonly Dictionary<string, ImportZiel> Firefox = Tabelle(
            "url", ImportZiel.Webseite, "username", ImportZiel.Benutzer, "password", ImportZiel.Passwort,
            "timeCreated", ImportZiel.Erstellt, "timePasswordChanged", ImportZiel.Geaendert,
            "timeLastUsed", ImportZiel.Verwendet);

        private static readonly Dictionary<string, ImportZiel> Bitwarden = Tabelle(
            "folder", ImportZiel.Gruppe, "favorite", ImportZiel.Favorit, "name", ImportZiel.Titel,
            "notes", ImportZiel.Notizen, "login_uri", ImportZiel.Webseite,
            "login_username", ImportZiel.Benutzer, "login_password", ImportZiel.Passwort,
            "login_totp", ImportZiel.Totp, "fields", ImportZiel.Zusatz);

        private static readonly Dictionary<string, ImportZiel> KeePass = Tabelle(
            "Group", ImportZiel.Gruppe, "Title", ImportZiel.Titel, "Username", ImportZiel.Benutzer,
            "Password", ImportZiel.Passwort, "URL", ImportZiel.Webseite, "Notes", ImportZiel.Notizen,
            "TOTP", ImportZiel.Totp, "Last Modified", ImportZiel.Geaendert, "Created", ImportZiel.Erstellt);

        /// <summary>
        /// Any value not listed, Norton included, gets the Norton label.
        /// </summary>
        public static string Anzeigename(ImportFormat format)
        {
            switch (format)
            {
                case ImportFormat.ChromeEdge: return "Chrome / Edge";
                case ImportFormat.Firefox: return "Firefox";
                case ImportFormat.Bitwarden: return "Bitwarden";
                case ImportFormat.KeePass: return "KeePass / KeePassXC";
                default: return "Norton";
            }
        }

        internal static string Rein(string s)
        {
            return (s ?? string.Empty).Trim().TrimStart('\uFEFF');
        }

        /// <summary>Errät das Format an der Kopfzeile; null, wenn keines feststeht.</summary>
        public static ImportFormat? Erkennen(IEnumerable<string> kopf)
        {
            // A null header gives an empty set, so no format is found.
            var menge = new HashSet<string>((kopf ?? Enumerable.Empty<string>()).Select(Rein), StringComparer.OrdinalIgnoreCase);
            // The checks run in this order. The KeePass test must run before the browser test
            // because a KeePass header with URL, Username and Password would also match the
            // case-insensitive browser test.
            if (menge.Contains("Element-Typ")) return ImportFormat.Norton;
            if (menge.Contains("login_uri") && menge.Contains("login_password")) return ImportFormat.Bitwarden;
            if (menge.Contains("Group") && menge.Contains("Title") && menge.Contains("Password")) return ImportFormat.KeePass;
            // Any Firefox-only column decides the browser. For example,
            // url,username,password,httpRealm gives Firefox, while name,url,username,password
            // gives ChromeEdge.
            if (menge.Contains("url") && menge.Contains("username") && menge.Contains("password"))
                return menge.Contains("httpRealm") || menge.Contains("timePasswordChanged") || menge.Contains("guid")
                    ? ImportFormat.Firefox : ImportFormat.ChromeEdge;
            return null;
        }

        /// <summary>Das Ziel, das das gewählte Format einer Spalte gibt.</summary>
        internal static ImportZiel Erkennen(ImportFormat format, string spalte)
        {
            var tabelle = format == ImportFormat.Bitwarden ? Bitwarden
                : format == ImportFormat.KeePass ? KeePass : format == ImportFormat.Firefox ? Firefox : Chrome;
            ImportZiel ziel;
            // Column names that no table knows map to Ignorieren.
            return tabelle.TryGetValue(Rein(spalte), out ziel) ? ziel : ImportZiel.Ignorieren;
        }

        /// <summary>
        /// Baut die Vorschau — ohne Formatwahl wird das Format an der Kopfzeile erkannt;
        /// alle Zeilen kommen in einen einzigen Abschnitt.
        /// </summary>
        public static ImportVorschau Vorbereiten(List<List<string>> zeilen, ImportFormat? format = null)
        {
            var alle = zeilen ?? new List<List<string>>();
            // The header is the first row with at least one non-blank cell, so leading blank rows
            // are skipped. A null or fully blank input ends in the "empty" error.
            var kopf = alle.FirstOrDefault(z => z.Count > 0 && !z.All(string.IsNullOrWhiteSpace));
            if (kopf == null) throw new FormatException("Die Datei ist leer.");

            // A format chosen by the caller wins over detection.
            var erkannt = format ?? Erkennen(kopf);
            if (erkannt == null) throw new FormatException(
                "Das Format der Datei ist nicht zu erkennen. Wähle es oben aus: "
                + "Chrome / Edge, Firefox, Bitwarden oder KeePass / KeePassXC.");
            // A Norton file, whether chosen or detected, gets all rows, blank ones included, for
            // its own parsing.
            if (erkannt == ImportFormat.Norton) return NortonImport.Vorbereiten(alle);

            // Rejects a chosen format whose table maps no header column to the password. For
            // example, choosing Bitwarden for a Chrome file fails, because "password" is not in
            // the Bitwarden table.
            if (!kopf.Any(k => Erkennen(erkannt.Value, k) == ImportZiel.Passwort))
                throw new FormatException("Die Spalten der Datei passen nicht zu " + Anzeigename(erkannt.Value)
                                          + ". Prüfe die Formatwahl.");
            // Every row in this single section becomes a login entry.
            var abschnitt = new ImportAbschnitt(kopf, EintragsArt.Anmeldung, erkannt.Value);
            var vorKopf = false;
            foreach (var zeile in alle)
            {
                // The header is found by reference, so the header and all rows before it are
                // skipped. A later row with the same text as the header is still kept.
                if (!vorKopf) { vorKopf = ReferenceEquals(zeile, kopf); continue; }
                // Blank rows between data rows are dropped.
                if (zeile.Count > 0 && !zeile.All(string.IsNullOrWhiteSpace)) abschnitt.Zeilen.Add(zeile);
            }
            return new ImportVorschau(new List<ImportAbschnitt> { abschnitt });
        }

        /// <summary>Der Gruppenpfad einer gefundenen Gruppe — beim KeePass der Datenbankname ausgeschlossen.</summary>
        internal static string Gruppenpfad(ImportFormat format, string pfad)
        {
            // Segments are trimmed and empty ones are removed. For KeePass, the first segment is
            // the database name and is dropped. For example, KeePass "DB/Bank/ Konten " gives
            // "Bank/Konten", and Bitwarden "a//b" gives "a/b".
            var teile = (pfad ?? string.Empty).Split('/').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            if (format == ImportFormat.KeePass && teile.Length > 0) teile = teile.Skip(1).ToArray();
            return string.Join("/", teile);
        }

        /// <summary>
        /// Die Gruppe zum Pfad — vorhandene werden mitbenutzt, fehlende angelegt.
        /// Der KeePass-Export beginnt mit dem Datenbanknamen; er gehört nicht in den Tresor.
        /// </summary>
        internal static Gruppe GruppeFuer(Tresor tresor, ImportFormat format, string pfad)
        {
            // Uses the same splitting as Gruppenpfad, but calls pfad.Split directly, so callers
            // must pass a non-null path.
            var teile = pfad.Split('/').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            if (format == ImportFormat.KeePass && teile.Length > 0) teile = teile.Skip(1).ToArray();
            // A path with no segments left gives null instead of a group.
            if (teile.Length == 0) return null;
            // Starts at the vault root's XML element and goes down one level per segment.
            var gruppe = tresor.Wurzel.Element;
            foreach (var name in teile)
            {
                // Child groups are matched by their Name element, ignoring case under the current
                // culture, and the first match wins.
                var vorhanden = gruppe.Elements("Group").FirstOrDefault(g =>
                    string.Equals((string) g.Element("Name"), name, StringComparison.CurrentCultureIgnoreCase));
                if (vorhanden == null)
                {
                    // The new group is appended at once, so later segments and later rows reuse it
                    // instead of creating a duplicate.
                    vorhanden = KdbxXml.NeueGruppe(name, 48);
                    gruppe.Add(vorhanden);
                }
                gruppe = vorhanden;
            }
            return new Gruppe(gruppe);
        }

        internal static bool TotpUebernehmen(Eintrag e, string text)
        {
            Totp totp;
            // Text that does not parse leaves the entry unchanged and returns false.
            if (!Totp.TryParse(text, out totp)) return false;
            e.SetzeTotp(totp);
            return true;
        }

        internal static void ZusatzSetzen(Eintrag e, string favorit, string erstellt, string geaendert, string verwendet)
        {
            // The values 1, true, ja and yes set the favourite flag, ignoring case. Any other
            // value leaves the flag as it was and never clears it.
            var f = (favorit ?? string.Empty).Trim().ToLowerInvariant();
            if (f == "1" || f == "true" || f == "ja" || f == "yes") e.Favorit = true;
            var times = e.Element.Element("Times");
            // Without a Times element the timestamps are skipped, but the favourite flag has
            // already been applied.
            if (times == null) return;
            var wann = Zeit(erstellt);
            var geaendertAm = Zeit(geaendert);
            var zuletzt = Zeit(verwendet);
            if (wann != null) KdbxXml.SetzeKind(times, "CreationTime", KdbxZeit.Text(wann.Value));
            // An empty modification time falls back to the creation time. For example, a Firefox
            // row with only timeCreated writes that time to both CreationTime and
            // LastModificationTime.
            var allerLetzt = geaendertAm ?? wann;
            if (allerLetzt != null) KdbxXml.SetzeKind(times, "LastModificationTime", KdbxZeit.Text(allerLetzt.Value));
            if (zuletzt != null) KdbxXml.SetzeKind(times, "LastAccessTime", KdbxZeit.Text(zuletzt.Value));
        }

        /// <summary>Unix-Zeit in Sekunden oder Millisekunden, sonst ein Datumstext.</summary>
        internal static DateTime? Zeit(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return null;
            long zahl;
            // NumberStyles.None accepts digits only, so signed or decimal text goes on to date
            // parsing.
            if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out zahl))
                try
                {
                    var epoche = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // Values above 99999999999, which has eleven digits, are read as milliseconds.
                    // For example, 1700000000000 is read as milliseconds and 1700000000 as
                    // seconds. A result beyond the range of DateTime returns null.
                    return zahl > 99999999999L ? epoche.AddMilliseconds(zahl) : epoche.AddSeconds(zahl);
                }
                catch (ArgumentOutOfRangeException) { return null; }
            DateTime wert;
            // Text without an offset is taken as UTC, and the result is returned as UTC.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out wert) ? wert : (DateTime?) null;
        }
    }
}
