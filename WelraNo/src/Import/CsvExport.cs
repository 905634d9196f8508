/*
 * Builds CSV text from a vault. A fixed ten-column header row comes first, then one row per entry
 * from tresor.Eintraege(). Each row is assembled from the entry's group path, text fields, TOTP
 * URI, icon and two timestamps, and Zeile writes it out. Protected fields are read through
 * disposable values, and each TOTP object is cleared once its row is written.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using WelraNo.Tresore;

namespace WelraNo.Import
{
    /// <summary>
    /// Alle Einträge als CSV in der Form des KeePassXC-Exports, ohne Papierkorb und Verläufe.
    /// </summary>
    public static class CsvExport
    {
        private static readonly string[] Kopf =
            { "Group", "Title", "Username", "Password", "URL", "Notes", "TOTP", "Icon", "Last Modified", "Created" };

        /// <summary>
        /// Every cell is quoted, quotes are doubled, lines end in CRLF. Group is the path from the
        /// root group down, joined by '/'; times are ISO 8601 in UTC.
        /// </summary>
        public static string Erzeugen(Tresor tresor)
        {
            if (tresor == null) throw new ArgumentNullException(nameof(tresor));
            var text = new StringBuilder();
            Zeile(text, Kopf);
            foreach (var e in tresor.Eintraege())
            {
                var totp = e.LiesTotp();
                // Ancestors yields the nearest group first, so Reverse puts the root first: an
                // entry in group Bank under Root gives "Root/Bank". A group without a Name element
                // contributes an empty segment.
                Zeile(text, new[]
                {
                    string.Join("/", e.Element.Ancestors("Group").Reverse().Select(g => (string) g.Element("Name") ?? string.Empty)),
                    Feld(e, Felder.Titel), Feld(e, Felder.Benutzer), Feld(e, Felder.Passwort), Feld(e, Felder.Webseite),
                    Feld(e, Felder.Notizen), totp != null ? totp.ZuUri() : string.Empty,
                    (string) e.Element.Element("IconID") ?? "0",
                    Zeit(e.GeaendertAm), Zeit(KdbxZeitLesen(e)),
                });
                // Cleared only after Zeile has copied the URI into the row, since the URI string
                // is built from this object.
                if (totp != null) totp.Leeren();
            }
            return text.ToString();
        }

        private static string Feld(Eintrag e, string schluessel)
        {
            if (!e.IstGeschuetzt(schluessel)) return e.LiesFeld(schluessel);
            // The protected value lives only inside this using block; its text is taken before it
            // is disposed.
            using (var wert = e.LiesGeschuetzt(schluessel)) return wert.AlsText();
        }

        private static DateTime KdbxZeitLesen(Eintrag e)
        {
            return Kdbx.KdbxZeit.Lesen((string) e.Element.Element("Times")?.Element("CreationTime"));
        }

        private static string Zeit(DateTime utc)
        {
            // DateTime.MinValue stands for a missing time and gives an empty cell instead of a
            // year-0001 timestamp.
            return utc == DateTime.MinValue ? string.Empty : utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static void Zeile(StringBuilder text, string[] zellen)
        {
            // Every cell is wrapped in quotes and inner quotes are doubled: the cell a"b becomes
            // "a""b", and null becomes "". The CRLF is appended even after the last row.
            text.Append(string.Join(",", zellen.Select(z => "\"" + (z ?? string.Empty).Replace("\"", "\"\"") + "\""))).Append("\r\n");
        }
    }
}
