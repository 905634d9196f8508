/*
 * Reads a table from a spreadsheet or HTML file into rows of text, choosing the reader from the
 * file's first bytes. A ZIP archive is read as .xlsx XML parts, an OLE2 compound file as a BIFF
 * workbook stream, and text containing table or html tags as HTML rows. Every reader fills one
 * grid through Setze, which grows rows and columns on demand, and ends with Fertig, which pads all
 * rows to the widest one. Numbers from .xlsx and .xls pass through Zahl, which prints them as
 * dates when the cell's style resolves to a date format in IstDatumsformat. Any other content
 * makes Lies throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PribeNex
{
    // Liest Tabellen aus .xlsx-, .xls- und HTML-Dateien als Zeilen von
    // Texten; die Art wird am Inhalt erkannt, nicht an der Endung.
    // Zahlen in Zellen mit Datumsformat werden als Datum ausgegeben.
    public static class Tabellenleser
    {
        // Erkennt die Art einer Datei am Inhalt, nicht am Namen.
        // Rückgabe: "xlsx", "xls", "html" oder "" (unbekannt).
        public static string Art(string pfad)
        {
            // Only the first 2048 bytes are examined, so an HTML file whose first table or html
            // tag lies beyond them is reported as unknown; an empty file yields an empty array and
            // also ends as "".
            byte[] k = Anfang(pfad, 2048);
            // The ZIP signature "PK" is checked before the OLE2 compound-file signature. Anything
            // else is decoded as UTF-16 after its byte-order mark, or else as UTF-8, and searched
            // for HTML tags.
            if (k.Length >= 2 && k[0] == 0x50 && k[1] == 0x4B) return "xlsx";
            // The OLE2 test requires at least 8 bytes but compares only the first four.
            if (k.Length >= 8 && k[0] == 0xD0 && k[1] == 0xCF && k[2] == 0x11 && k[3] == 0xE0)
                return "xls";
            // Lowercasing the decoded text makes the tag search case-insensitive, so "<TABLE"
            // matches as well.
            string text = (k.Length >= 2 && k[0] == 0xFF && k[1] == 0xFE
                ? Encoding.Unicode.GetString(k, 2, k.Length - 2)
                : Encoding.UTF8.GetString(k)).ToLowerInvariant();
            if (text.Contains("<table") || text.Contains("<html")) return "html";
            return "";
        }

        /// <summary>
        /// Dispatches on the detected kind; every branch returns a grid already padded to equal row
        /// lengths by Fertig.
        /// </summary>
        public static List<List<string>> Lies(string pfad)
        {
            switch (Art(pfad))
            {
                case "xlsx": return Xlsx.Lies(pfad);
                case "xls": return Xls.Lies(pfad);
                case "html": return Html.Lies(pfad);
                default: throw new InvalidDataException("Die Datei ist keine Excel-Tabelle (.xlsx, .xls) und keine HTML-Tabelle: " + pfad);
            }
        }

        /// <summary>
        /// Returns at most laenge bytes from the start of the file, or fewer for a short file.
        /// </summary>
        private static byte[] Anfang(string pfad, int laenge)
        {
            using (FileStream strom = File.OpenRead(pfad))
            {
                // The buffer size is capped by the file length, so a 100-byte file gives a
                // 100-byte buffer rather than 2048.
                byte[] pufferSpeicher = new byte[(int)Math.Min(laenge, strom.Length)];
                int gelesen = strom.Read(pufferSpeicher, 0, pufferSpeicher.Length);
                // A single Read may return fewer bytes than requested, so the array is shrunk to
                // exactly what was read.
                if (gelesen < pufferSpeicher.Length) Array.Resize(ref pufferSpeicher, gelesen);
                return pufferSpeicher;
            }
        }

        /// <summary>
        /// Shared by all three readers; writing into row 3 of an empty grid first appends rows 0 to
        /// 3, then pads row 3 with empty strings up to the column.
        /// </summary>
        private static void Setze(List<List<string>> tabelle, int zeile, int spalte, string wert)
        {
            // Negative or oversized coordinates are dropped silently, so an unresolved index of -1
            // never reaches the list indexer.
            if (zeile < 0 || spalte < 0 || zeile > 1000000 || spalte > 16384) return;
            while (tabelle.Count <= zeile) tabelle.Add(new List<string>());
            List<string> zeileListe = tabelle[zeile];
            while (zeileListe.Count <= spalte) zeileListe.Add(string.Empty);
            // A null value is stored as empty text, so every cell in the grid is non-null.
            zeileListe[spalte] = wert ?? string.Empty;
        }

        /// <summary>
        /// Pads every row to the width of the widest one; rows of 2 and 5 cells both end with 5,
        /// and an empty grid stays empty.
        /// </summary>
        private static List<List<string>> Fertig(List<List<string>> tabelle)
        {
            int breite = tabelle.Count == 0 ? 0 : tabelle.Max(z => z.Count);
            foreach (List<string> zeile in tabelle)
                while (zeile.Count < breite) zeile.Add(string.Empty);
            return tabelle;
        }

        /// <summary>
        /// Formats a cell number as a date when datum is set and the value is in range, otherwise
        /// as plain decimal text.
        /// </summary>
        private static string Zahl(double wert, bool datum)
        {
            // The upper bound keeps the value below the limit that DateTime.FromOADate accepts;
            // zero and negative values are printed as numbers even in date cells.
            if (datum && wert > 0 && wert < 2958466)
            {
                DateTime zeitpunkt = DateTime.FromOADate(wert);
                // A whole value such as 2.0 has a midnight time and prints only the date; 2.25
                // prints the date followed by 06:00:00.
                return zeitpunkt.TimeOfDay == TimeSpan.Zero
                    ? zeitpunkt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // Converting to decimal prints without an exponent and rounds to decimal's significant
            // digits, so 1e20 prints as 100000000000000000000 and 45000.5 as 45000.5.
            if (Math.Abs(wert) < 7.9e27) return ((decimal)wert).ToString(CultureInfo.InvariantCulture);
            // Values too large for the decimal path fall back to the round-trip format, which may
            // use exponent notation.
            return wert.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decides whether a number-format id, with its custom code if any, displays a date or
        /// time.
        /// </summary>
        private static bool IstDatumsformat(int nummer, string code)
        {
            // Eingebaute Zeit- und Datumsformate: 14 bis 22 und 45 bis 47.
            if ((nummer >= 14 && nummer <= 22) || (nummer >= 45 && nummer <= 47)) return true;
            if (string.IsNullOrEmpty(code)) return false;
            // In Anführungszeichen und eckigen Klammern stehen Texte und
            // Währungen, keine Platzhalter.
            string bereinigt = Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", string.Empty).ToLowerInvariant();
            // After removal of quoted text, bracketed parts and escaped characters, only a
            // remaining d or y counts; "[$-407]dd.mm.yyyy" becomes "dd.mm.yyyy" and is a date,
            // while 0.00"d" keeps no d and is not.
            return bereinigt.IndexOf('d') >= 0 || bereinigt.IndexOf('y') >= 0;
        }

        // .xlsx: ein ZIP-Archiv aus XML-Teilen.
        private static class Xlsx
        {
            /// <summary>
            /// The sheet element's id attribute lives in this relationships namespace, so
            /// ErstesBlatt must look it up with this qualified name.
            /// </summary>
            private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

            /// <summary>
            /// Shared strings and date styles are loaded before the sheet because cell values refer
            /// to both by index.
            /// </summary>
            public static List<List<string>> Lies(string pfad)
            {
                using (FileStream strom = File.OpenRead(pfad))
                using (ZipArchive archiv = new ZipArchive(strom, ZipArchiveMode.Read))
                {
                    List<string> texte = GeteilteTexte(archiv);
                    HashSet<int> datumsstile = Datumsstile(archiv);
                    // ErstesBlatt always returns a path, but Lade gives null when no such entry
                    // exists in the archive, which ends in the exception below.
                    XDocument blatt = Lade(archiv, ErstesBlatt(archiv));
                    if (blatt == null) throw new InvalidDataException("Die Arbeitsmappe hat kein Tabellenblatt: " + pfad);
                    List<List<string>> tabelle = new List<List<string>>();
                    int nächsteZeile = -1;
                    // Rows are matched by local name, so the namespace prefix used in the sheet
                    // XML does not matter.
                    foreach (XElement zeile in blatt.Descendants().Where(e => e.Name.LocalName == "row"))
                    {
                        int zeilennummer;
                        // The r attribute is 1-based; rows with r="1" and r="3" land at indices 0
                        // and 2, and a following row without r lands at 3. A first row without r
                        // gets -1 + 1 = 0.
                        nächsteZeile = int.TryParse((string)zeile.Attribute("r"), out zeilennummer) ? zeilennummer - 1 : nächsteZeile + 1;
                        int nächsteSpalte = -1;
                        foreach (XElement zelle in zeile.Elements().Where(e => e.Name.LocalName == "c"))
                        {
                            int zeilenAus;
                            // Only the column from the address is used; the row always comes from
                            // the enclosing row element.
                            int? spalte = Adresse((string)zelle.Attribute("r"), out zeilenAus);
                            // A cell without a usable address takes the column after the previous
                            // cell, starting at 0.
                            nächsteSpalte = spalte ?? nächsteSpalte + 1;
                            Setze(tabelle, nächsteZeile, nächsteSpalte, Wert(zelle, texte, datumsstile));
                        }
                    }
                    return Fertig(tabelle);
                }
            }

            /// <summary>
            /// Turns one cell element into text according to its t attribute.
            /// </summary>
            private static string Wert(XElement c, List<string> texte, HashSet<int> datumsstile)
            {
                // Cells without a t attribute are numeric by default.
                string typ = (string)c.Attribute("t") ?? "n";
                XElement v = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v");
                switch (typ)
                {
                    case "s":
                        int nummer;
                        // Shared-string cells hold an index into texte; a missing, non-numeric or
                        // out-of-range index gives empty text.
                        return v != null && int.TryParse(v.Value, out nummer) && nummer >= 0 && nummer < texte.Count ? texte[nummer] : string.Empty;
                    case "inlineStr":
                        // Inline strings may consist of several rich-text runs, so all t
                        // descendants are concatenated.
                        return string.Concat(c.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value));
                    case "str":
                    case "e":
                        return v?.Value ?? string.Empty;
                    case "b":
                        // Booleans are stored as 0 or 1; anything other than "1", including a
                        // missing value, prints as FALSCH.
                        return v != null && v.Value == "1" ? "WAHR" : "FALSCH";
                }
                double zahl;
                // Any other type, or a value that does not parse as an invariant-culture number,
                // is returned as the raw text.
                if (v == null || !double.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out zahl))
                    return v?.Value ?? string.Empty;
                int stil;
                // The s attribute is an index into the cellXfs list, matching the positions
                // collected by Datumsstile.
                bool datum = int.TryParse((string)c.Attribute("s"), out stil) && datumsstile.Contains(stil);
                return Zahl(zahl, datum);
            }

            // "C22" -> Spalte 2, Zeile 21 (0-basiert).
            private static int? Adresse(string r, out int zeile)
            {
                // Starts at -1 so callers see an invalid row when the address has no digits.
                zeile = -1;
                if (string.IsNullOrEmpty(r)) return null;
                int spalte = 0, i = 0;
                // Reads at most three letters as a base-26 number with A = 1; "AB5" gives 1 * 26 +
                // 2 = 28, so column 27 and row 4.
                for (; i < r.Length && i < 3 && char.IsLetter(r[i]); i++)
                    spalte = spalte * 26 + (char.ToUpperInvariant(r[i]) - 'A' + 1);
                // An address that starts with a digit has no column part and yields null, so the
                // caller advances by one column.
                if (i == 0) return null;
                int zeilenZahl;
                if (int.TryParse(r.Substring(i), out zeilenZahl)) zeile = zeilenZahl - 1;
                return spalte - 1;
            }

            /// <summary>
            /// Returns the shared strings in file order, so a cell's index selects its text
            /// directly.
            /// </summary>
            private static List<string> GeteilteTexte(ZipArchive zip)
            {
                XDocument xml = Lade(zip, "xl/sharedStrings.xml");
                if (xml == null) return new List<string>();
                // Text under rPh elements is excluded, so each entry holds only the text of its t
                // runs outside them.
                return xml.Root.Elements().Where(e => e.Name.LocalName == "si")
                    .Select(si => string.Concat(si.Descendants().Where(e => e.Name.LocalName == "t"
                        && !e.Ancestors().Any(a => a.Name.LocalName == "rPh")).Select(t => t.Value))).ToList();
            }

            /// <summary>
            /// Collects the indices of cell styles whose number format is a date format.
            /// </summary>
            private static HashSet<int> Datumsstile(ZipArchive zip)
            {
                HashSet<int> stile = new HashSet<int>();
                XDocument xml = Lade(zip, "xl/styles.xml");
                if (xml == null) return stile;
                // Custom format codes by id; built-in ids have no entry and are judged by number
                // alone.
                Dictionary<int, string> formate = new Dictionary<int, string>();
                foreach (XElement nf in xml.Descendants().Where(e => e.Name.LocalName == "numFmt"))
                {
                    int nummer;
                    if (int.TryParse((string)nf.Attribute("numFmtId"), out nummer)) formate[nummer] = (string)nf.Attribute("formatCode");
                }
                XElement cellXfs = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "cellXfs");
                if (cellXfs == null) return stile;
                // The position within cellXfs is the style number that cells refer to.
                int stil = 0;
                foreach (XElement xf in cellXfs.Elements().Where(e => e.Name.LocalName == "xf"))
                {
                    int nummer;
                    if (int.TryParse((string)xf.Attribute("numFmtId"), out nummer))
                    {
                        string code;
                        if (IstDatumsformat(nummer, formate.TryGetValue(nummer, out code) ? code : null)) stile.Add(stil);
                    }
                    // The counter advances even for an xf without numFmtId, so later positions
                    // stay aligned with the cells' s attributes.
                    stil++;
                }
                return stile;
            }

            /// <summary>
            /// Resolves the archive path of the first sheet listed in the workbook through its
            /// relationship id.
            /// </summary>
            private static string ErstesBlatt(ZipArchive zip)
            {
                XDocument mappe = Lade(zip, "xl/workbook.xml");
                XElement blatt = mappe == null ? null : mappe.Descendants().FirstOrDefault(e => e.Name.LocalName == "sheet");
                // When the workbook or sheet element is missing, rid is null and no relationship
                // matches, so the fallback path is used.
                string rid = (string)blatt?.Attribute(Rel + "id");
                XDocument rels = Lade(zip, "xl/_rels/workbook.xml.rels");
                string ziel = rels == null ? null : rels.Root.Elements().Where(e => (string)e.Attribute("Id") == rid)
                    .Select(e => (string)e.Attribute("Target")).FirstOrDefault();
                if (string.IsNullOrEmpty(ziel)) return "xl/worksheets/sheet1.xml";
                // Relative targets are relative to the xl folder: "worksheets/sheet1.xml" becomes
                // "xl/worksheets/sheet1.xml", while "/xl/worksheets/sheet2.xml" just loses its
                // leading slash.
                if (!ziel.StartsWith("/", StringComparison.Ordinal)) ziel = "xl/" + ziel;
                return ziel.TrimStart('/');
            }

            /// <summary>
            /// Loads an archive entry as XML, or returns null when the archive has no entry of that
            /// name.
            /// </summary>
            private static XDocument Lade(ZipArchive zip, string name)
            {
                // Entry names are compared ignoring case.
                ZipArchiveEntry eintrag = zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
                if (eintrag == null) return null;
                using (Stream strom = eintrag.Open()) return XDocument.Load(strom);
            }
        }

        // .xls: der binäre Buchstrom (BIFF) im OLE2-Container.
        internal static class Xls
        {
            private const uint Kettenende = 0xFFFFFFFE;

            /// <summary>
            /// Reassembles the workbook stream from the container, then parses its records.
            /// </summary>
            public static List<List<string>> Lies(string pfad)
            {
                try
                {
                    // Reads past the end of the data during parsing raise the exception types
                    // caught below, which are rethrown as InvalidDataException with the original
                    // as the inner exception.
                    return Biff(Buchstrom(File.ReadAllBytes(pfad)));
                }
                catch (Exception ausnahme)
                    when (ausnahme is ArgumentException || ausnahme is IndexOutOfRangeException || ausnahme is OverflowException)
                {
                    throw new InvalidDataException("Die .xls-Datei ist beschädigt: " + ausnahme.Message, ausnahme);
                }
            }

            /// <summary>
            /// Accepts a stream named either "Workbook" or "Book".
            /// </summary>
            private static byte[] Buchstrom(byte[] d)
            {
                if (d.Length < 512) throw new InvalidDataException("Die .xls-Datei ist zu kurz.");
                byte[] strom = Strom(d, "Workbook", "Book");
                if (strom == null) throw new InvalidDataException("In der .xls-Datei fehlt die Arbeitsmappe (Strom Workbook).");
                return strom;
            }

            // Einen Strom aus dem OLE2-Container holen; null, wenn er fehlt.
            internal static byte[] Strom(byte[] d, params string[] namen)
            {
                // The fixed header of 512 bytes must be present before any field is read.
                if (d.Length < 512) return null;
                // Sector sizes are stored as powers of two; a shift of 9 gives 512-byte sectors,
                // and a mini shift of 6 gives 64-byte units.
                int sektor = 1 << BitConverter.ToUInt16(d, 30);
                int kurzSektor = 1 << BitConverter.ToUInt16(d, 32);
                uint anfangDesDir = BitConverter.ToUInt32(d, 48);
                uint schwelle = BitConverter.ToUInt32(d, 56);
                uint anfangDesMiniFat = BitConverter.ToUInt32(d, 60);
                uint anfangDesDifat = BitConverter.ToUInt32(d, 68);
                uint anzahlDifat = BitConverter.ToUInt32(d, 72);
                // Sector numbers count from the end of the header, so with 512-byte sectors sector
                // 0 starts at byte 512 and sector 3 at byte 2048.
                Func<uint, int> stelle = s => (int)((s + 1) * (long)sektor);

                // FAT aus den ersten 109 DIFAT-Einträgen des Kopfes ...
                List<uint> fat = new List<uint>();
                // Entries at or above 0xFFFFFFFA are not sector numbers and are skipped.
                for (int i = 0; i < 109; i++)
                {
                    uint nr = BitConverter.ToUInt32(d, 76 + 4 * i);
                    if (nr < 0xFFFFFFFA) fat.Add(nr);
                }
                {
                    // ... und falls vorhanden über die DIFAT-Kette.
                    uint kette = anfangDesDifat;
                    // Each DIFAT sector holds sektor / 4 - 1 FAT sector numbers (127 for 512
                    // bytes) and ends with the number of the next DIFAT sector.
                    for (int block = 0; block < anzahlDifat && kette < 0xFFFFFFFA; block++)
                    {
                        int pos = stelle(kette);
                        for (int i = 0; i < sektor / 4 - 1; i++)
                        {
                            uint nr = BitConverter.ToUInt32(d, pos + 4 * i);
                            if (nr < 0xFFFFFFFA) fat.Add(nr);
                        }
                        kette = BitConverter.ToUInt32(d, pos + sektor - 4);
                    }
                }
                // Joins the contents of all FAT sectors so that fatTabelle[s] holds the successor
                // of sector s.
                List<uint> fatTabelle = new List<uint>();
                foreach (uint nr in fat)
                {
                    int pos = stelle(nr);
                    // The bound check keeps a FAT sector that runs past the end of the file from
                    // reading beyond it.
                    for (int i = 0; i < sektor / 4 && pos + 4 * i + 4 <= d.Length; i++)
                        fatTabelle.Add(BitConverter.ToUInt32(d, pos + 4 * i));
                }

                // Kette ab Startsektor zusammensetzen.
                Func<uint, byte[]> kette_lesen = start =>
                {
                    // Concatenates a sector chain; the chain ends at the end marker, at a sector
                    // outside the table, or at a sector already visited, so a looping chain still
                    // terminates.
                    MemoryStream ausgabe = new MemoryStream();
                    HashSet<uint> gelesen = new HashSet<uint>();
                    for (uint s = start; s != Kettenende && s < fatTabelle.Count && gelesen.Add(s); s = fatTabelle[(int)s])
                    {
                        int pos = stelle(s);
                        // The last sector is clipped at the end of the file.
                        ausgabe.Write(d, pos, Math.Min(sektor, d.Length - pos));
                    }
                    return ausgabe.ToArray();
                };

                // Verzeichnis durchsuchen.
                byte[] verzeichnis = kette_lesen(anfangDesDir);
                byte[] miniStrom = null;
                // Directory entries are 128 bytes each.
                for (int pos = 0; pos + 128 <= verzeichnis.Length; pos += 128)
                {
                    // The stored name length counts bytes including the terminating null
                    // character, hence the subtraction of 2.
                    int längeName = BitConverter.ToUInt16(verzeichnis, pos + 64);
                    string name = längeName >= 2 ? Encoding.Unicode.GetString(verzeichnis, pos, Math.Min(64, längeName) - 2) : string.Empty;
                    byte typ = verzeichnis[pos + 66];
                    uint start = BitConverter.ToUInt32(verzeichnis, pos + 116);
                    uint länge = BitConverter.ToUInt32(verzeichnis, pos + 120);
                    // The root entry (type 5) holds the mini stream. Until it has been passed,
                    // miniStrom is null and the mini-stream loop reads nothing.
                    if (typ == 5) miniStrom = kette_lesen(start);
                    else if (typ == 2 && Array.IndexOf(namen, name) >= 0)
                    {
                        // Streams smaller than the header's cutoff are stored in the mini stream
                        // instead of in regular sectors.
                        if (länge < schwelle)
                        {
                            // Strom unter der Schwelle: die 64-Byte-Einheiten
                            // des Mini-Streams, der Kette der MiniFAT folgend.
                            byte[] minifatRoh = kette_lesen(anfangDesMiniFat);
                            // The MiniFAT is itself a regular sector chain, read as a list of
                            // 4-byte successor numbers.
                            List<uint> minifat = Enumerable.Range(0, minifatRoh.Length / 4)
                                .Select(i => BitConverter.ToUInt32(minifatRoh, 4 * i)).ToList();
                            MemoryStream ausgabe = new MemoryStream();
                            HashSet<uint> gelesen = new HashSet<uint>();
                            for (uint s = start; s != Kettenende && s < minifat.Count && miniStrom != null && gelesen.Add(s); s = minifat[(int)s])
                            {
                                // Mini sector s starts at s * kurzSektor in the mini stream; with
                                // 64-byte units, unit 3 starts at byte 192.
                                int versatz = (int)((long)s * kurzSektor);
                                if (versatz < miniStrom.Length) ausgabe.Write(miniStrom, versatz, Math.Min(kurzSektor, miniStrom.Length - versatz));
                            }
                            // The chain covers whole units, so the result is cut to the stream
                            // size from the directory entry.
                            return ausgabe.ToArray().Take((int)Math.Min(länge, ausgabe.Length)).ToArray();
                        }
                        // The same cut applies to a regular stream, whose last sector is usually
                        // only partly used.
                        byte[] ergebnis = kette_lesen(start);
                        return ergebnis.Take((int)Math.Min(länge, ergebnis.Length)).ToArray();
                    }
                }
                return null;
            }

            /// <summary>
            /// Walks the BIFF records once, collecting formats, XF entries and shared strings from
            /// the workbook part and cell values from the first sheet.
            /// </summary>
            private static List<List<string>> Biff(byte[] b)
            {
                List<string> texte = new List<string>();
                List<int> xfFormat = new List<int>();
                Dictionary<int, string> formate = new Dictionary<int, string>();
                List<List<string>> tabelle = new List<List<string>>();
                int tiefe = 0;       // Tiefe der BOF/EOF-Schachtelung
                bool imBlatt = false;
                int ausstehendeZeile = -1, ausstehendeSpalte = -1;

                // Maps an XF index to its format number and tests that format; an XF index outside
                // the collected list is not a date.
                Func<int, bool> istDatum = xf => xf >= 0 && xf < xfFormat.Count
                    && IstDatumsformat(xfFormat[xf], formate.ContainsKey(xfFormat[xf]) ? formate[xfFormat[xf]] : null);

                // Each record is a 2-byte type, a 2-byte data length and the data.
                for (int pos = 0; pos + 4 <= b.Length;)
                {
                    int art = BitConverter.ToUInt16(b, pos);
                    int länge = BitConverter.ToUInt16(b, pos + 2);
                    int daten = pos + 4;
                    // A record whose stated length runs past the stream ends the walk and returns
                    // what has been read so far.
                    if (daten + länge > b.Length) break;
                    // Cells are taken only at nesting depth 1 inside the sheet, so records of
                    // nested BOF/EOF blocks are ignored.
                    bool lesen = imBlatt && tiefe == 1;
                    switch (art)
                    {
                        case 0x809:
                            tiefe++;
                            // Only a BOF at depth 1 whose second data word equals 0x0010 switches
                            // to sheet reading; BOFs with other values leave imBlatt false.
                            if (!imBlatt && tiefe == 1 && länge >= 4 && BitConverter.ToUInt16(b, daten + 2) == 0x0010) imBlatt = true;
                            break;
                        // Each BOF/EOF pair changes the depth by one and back, and the depth never
                        // drops below zero.
                        case 0x000A:
                            // EOF eines Blatts: ein zweites Blatt wird nicht mitgelesen
                            if (imBlatt && tiefe == 1) return Fertig(tabelle);
                            tiefe = Math.Max(0, tiefe - 1);
                            break;
                        case 0x0E0: // XF
                            // The list position is the XF index that cell records refer to; the
                            // word at offset 2 is its format number.
                            if (!imBlatt) xfFormat.Add(BitConverter.ToUInt16(b, daten + 2));
                            break;
                        case 0x41E: // FORMAT
                            if (!imBlatt)
                            {
                                int p16 = daten + 2;
                                // The first word is the format number and a string with a 16-bit
                                // character count follows.
                                formate[BitConverter.ToUInt16(b, daten)] = KurzerText(b, ref p16, true);
                            }
                            break;
                        case 0x0FC: // SST, über Fortsetzungsteile verteilt
                            // The SST data and the data of each directly following 0x3C record
                            // form one list of parts, read together by LiesSst.
                            List<KeyValuePair<int, int>> teile = new List<KeyValuePair<int, int>> { new KeyValuePair<int, int>(daten, länge) };
                            int p = daten + länge;
                            while (p + 4 <= b.Length && BitConverter.ToUInt16(b, p) == 0x3C)
                            {
                                int fl = BitConverter.ToUInt16(b, p + 2);
                                teile.Add(new KeyValuePair<int, int>(p + 4, fl));
                                p += 4 + fl;
                            }
                            LiesSst(b, teile, texte);
                            break;
                        case 0x0FD: // LABELSST
                            if (!lesen) break;
                            // Cell records start with row, column and XF index; here the
                            // shared-string index follows at offset 6, and an out-of-range index
                            // gives empty text.
                            int index = (int)BitConverter.ToUInt32(b, daten + 6);
                            Setze(tabelle, BitConverter.ToUInt16(b, daten), BitConverter.ToUInt16(b, daten + 2), index < texte.Count ? texte[index] : string.Empty);
                            break;
                        case 0x204: // LABEL
                            if (!lesen) break;
                            int tp = daten + 6;
                            Setze(tabelle, BitConverter.ToUInt16(b, daten), BitConverter.ToUInt16(b, daten + 2), KurzerText(b, ref tp, true));
                            break;
                        case 0x203: // NUMBER
                            if (!lesen) break;
                            Setze(tabelle, BitConverter.ToUInt16(b, daten), BitConverter.ToUInt16(b, daten + 2),
                                Zahl(BitConverter.ToDouble(b, daten + 6), istDatum((int)BitConverter.ToUInt16(b, daten + 4))));
                            break;
                        case 0x27E: // RK
                            if (!lesen) break;
                            Setze(tabelle, BitConverter.ToUInt16(b, daten), BitConverter.ToUInt16(b, daten + 2),
                                Zahl(Rk(BitConverter.ToUInt32(b, daten + 6)), istDatum((int)BitConverter.ToUInt16(b, daten + 4))));
                            break;
                        case 0x0BD: // MULRK, mehrere RK-Werte in einer Zeile
                            if (!lesen) break;
                            int zeile = BitConverter.ToUInt16(b, daten);
                            int spalte = BitConverter.ToUInt16(b, daten + 2);
                            // After row and first column come 6-byte entries of XF index and RK
                            // value, and the last 2 bytes hold the last column; a length of 18
                            // yields 2 entries.
                            for (int i = daten + 4; i + 6 <= daten + länge - 2; i += 6, spalte++)
                                Setze(tabelle, zeile, spalte, Zahl(Rk(BitConverter.ToUInt32(b, i + 2)), istDatum((int)BitConverter.ToUInt16(b, i))));
                            break;
                        case 0x06: // FORMULA
                            if (!lesen) break;
                            int formelZeile = BitConverter.ToUInt16(b, daten), formelSpalte = BitConverter.ToUInt16(b, daten + 2);
                            // 0xFFFF in the top bytes of the 8-byte result marks a non-number
                            // result. For a text result the cell is then filled from the next
                            // STRING record.
                            if (BitConverter.ToUInt16(b, daten + 12) == 0xFFFF)
                            {
                                // The result-type byte: 0 is text, 1 is a boolean whose value is
                                // at offset 8, and any other value leaves the cell empty.
                                if (b[daten + 6] == 0)
                                {
                                    // Textergebnis folgt in einem STRING-Satz
                                    ausstehendeZeile = formelZeile;
                                    ausstehendeSpalte = formelSpalte;
                                }
                                else
                                    Setze(tabelle, formelZeile, formelSpalte, b[daten + 6] == 1 ? (b[daten + 8] != 0 ? "WAHR" : "FALSCH") : string.Empty);
                            }
                            else
                            {
                                // Otherwise the 8 bytes are the numeric result as a double,
                                // formatted with the formula cell's XF.
                                Setze(tabelle, formelZeile, formelSpalte, Zahl(BitConverter.ToDouble(b, daten + 6), istDatum((int)BitConverter.ToUInt16(b, daten + 4))));
                            }
                            break;
                        case 0x207: // STRING, zur letzten FORMULA
                            // A STRING record without a pending text formula is skipped.
                            if (lesen && ausstehendeZeile >= 0)
                            {
                                int sp = daten;
                                Setze(tabelle, ausstehendeZeile, ausstehendeSpalte, KurzerText(b, ref sp, true));
                                // Clearing the pending row means a second STRING record cannot
                                // overwrite the same cell.
                                ausstehendeZeile = -1;
                            }
                            break;
                    }
                    // Advancing by the stated length also skips all record types not handled
                    // above.
                    pos = daten + länge;
                }
                return Fertig(tabelle);
            }

            /// <summary>
            /// Decodes a 32-bit RK value; 0x193 is the integer 100 with the divide flag and gives
            /// 1.0, while 0x3FF00000 becomes the high half of the double 1.0.
            /// </summary>
            private static double Rk(uint rk)
            {
                // With bit 1 set, the upper 30 bits are a signed integer kept by the arithmetic
                // shift; otherwise they are the top bits of a double whose low 34 bits are zero.
                double wert = (rk & 2) != 0 ? (int)rk >> 2 : BitConverter.Int64BitsToDouble(((long)(rk & 0xFFFFFFFC)) << 32);
                // Bit 0 scales the value down by 100.
                return (rk & 1) != 0 ? wert / 100.0 : wert;
            }

            /// <summary>
            /// Reads a BIFF string at pos and moves pos past it, including formatting runs and
            /// extension data.
            /// </summary>
            private static string KurzerText(byte[] b, ref int pos, bool sechzehn)
            {
                ushort zeichen = sechzehn ? BitConverter.ToUInt16(b, pos) : b[pos];
                pos += sechzehn ? 2 : 1;
                byte option = b[pos++];
                int schriften = 0, erweiterung = 0;
                // Flag 0x08 announces a count of 4-byte formatting runs, flag 0x04 the byte size
                // of extension data; both are skipped after the text.
                if ((option & 0x08) != 0) { schriften = BitConverter.ToUInt16(b, pos); pos += 2; }
                if ((option & 0x04) != 0) { erweiterung = BitConverter.ToInt32(b, pos); pos += 4; }
                bool utf16 = (option & 0x01) != 0;
                // Flag 0x01 means two bytes per character; the byte count is clamped to the data
                // that remains.
                int länge = Math.Min(zeichen * (utf16 ? 2 : 1), b.Length - pos);
                string text = utf16 ? Encoding.Unicode.GetString(b, pos, länge) : Latin1(b, pos, länge);
                pos += länge + 4 * schriften + erweiterung;
                return text;
            }

            // Die SST setzt sich über CONTINUE-Sätze fort; in einer Verlängerung
            // des Textes wird die Kodierung jedes Blocks neu gesetzt.
            private static void LiesSst(byte[] b, List<KeyValuePair<int, int>> teile, List<string> texte)
            {
                // Strings begin 8 bytes into the first part, after the total count and the unique
                // count.
                int teil = 0, pos = teile[0].Key + 8;
                Func<int> endeDesTeils = () => teile[teil].Key + teile[teil].Value;
                // Moves pos to the start of the next part once the current part is used up, and
                // returns false when no part follows.
                Func<bool> weiter = () =>
                {
                    if (pos < endeDesTeils()) return true;
                    if (teil + 1 >= teile.Count) return false;
                    pos = teile[++teil].Key;
                    return true;
                };
                // The unique count at offset 4 is the number of strings stored.
                int anzahl = (int)BitConverter.ToUInt32(b, teile[0].Key + 4);
                for (int i = 0; i < anzahl; i++)
                {
                    // A string whose 3-byte header does not fit in the current part ends the
                    // reading.
                    if (!weiter() || pos + 3 > endeDesTeils()) break;
                    int zeichen = BitConverter.ToUInt16(b, pos);
                    byte option = b[pos + 2];
                    pos += 3;
                    int schriften = 0, erweiterung = 0;
                    if ((option & 0x08) != 0) { schriften = BitConverter.ToUInt16(b, pos); pos += 2; }
                    if ((option & 0x04) != 0) { erweiterung = BitConverter.ToInt32(b, pos); pos += 4; }
                    bool utf16 = (option & 0x01) != 0;
                    StringBuilder text = new StringBuilder(zeichen);
                    while (text.Length < zeichen)
                    {
                        if (pos >= endeDesTeils())
                        {
                            if (!weiter()) break;
                            // A string continued into a new part starts that part with one option
                            // byte, whose bit 0 sets the encoding for the rest; for a 10-character
                            // string with 4 bytes left, 4 characters come from this part and the
                            // remaining 6 follow that new byte.
                            utf16 = (b[pos] & 0x01) != 0;
                            pos++;
                        }
                        // Only whole characters that fit before the end of the part are read in
                        // one step.
                        int platz = (endeDesTeils() - pos) / (utf16 ? 2 : 1);
                        int read = Math.Min(zeichen - text.Length, platz);
                        if (read <= 0) break;
                        text.Append(utf16 ? Encoding.Unicode.GetString(b, pos, read * 2) : Latin1(b, pos, read));
                        pos += read * (utf16 ? 2 : 1);
                    }
                    texte.Add(text.ToString());
                    // Formatting runs and extension data may also cross into later parts, so they
                    // are skipped part by part.
                    int rest = 4 * schriften + erweiterung;
                    while (rest > 0 && weiter())
                    {
                        int schritt = Math.Min(rest, endeDesTeils() - pos);
                        pos += schritt;
                        rest -= schritt;
                    }
                }
            }

            /// <summary>
            /// Maps each byte to the character of the same code, so byte 0xE9 becomes U+00E9.
            /// </summary>
            private static string Latin1(byte[] b, int pos, int anzahl)
            {
                char[] zeichen = new char[anzahl];
                for (int i = 0; i < anzahl; i++) zeichen[i] = (char)b[pos + i];
                return new string(zeichen);
            }
        }

        // .html: HTML-Tabellen.
        private static class Html
        {
            /// <summary>
            /// Non-greedy matching pairs each tr with its nearest closing tag.
            /// </summary>
            private static readonly Regex Zeile = new Regex(@"<tr\b[^>]*>(.*?)</tr\s*>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            /// <summary>
            /// The back reference makes a td close with td and a th with th.
            /// </summary>
            private static readonly Regex Zelle = new Regex(@"<t([dh])\b([^>]*)>(.*?)</t\1\s*>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            /// <summary>
            /// Only colspan is read.
            /// </summary>
            private static readonly Regex Spannweite = new Regex(@"colspan\s*=\s*[""']?(\d+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            private static readonly Regex Marke = new Regex(@"<[^>]+>", RegexOptions.CultureInvariant);

            /// <summary>
            /// Each tr with at least one cell becomes a row, in document order, taken from all
            /// tables in the file.
            /// </summary>
            public static List<List<string>> Lies(string pfad)
            {
                string inhalt = Text(File.ReadAllBytes(pfad));
                List<List<string>> tabelle = new List<List<string>>();
                foreach (Match zeile in Zeile.Matches(inhalt))
                {
                    List<string> werte = new List<string>();
                    foreach (Match zelle in Zelle.Matches(zeile.Groups[1].Value))
                    {
                        // Line breaks and tags become spaces before entities are decoded, so a
                        // decoded "&lt;" is not stripped as a tag.
                        string wert = WebUtility.HtmlDecode(Marke.Replace(zelle.Groups[3].Value.Replace("<br>", " ").Replace("<br/>", " "), " "));
                        // Runs of whitespace, including those left by removed tags, shrink to one
                        // space and the edges are trimmed.
                        wert = Regex.Replace(wert, @"\s+", " ").Trim();
                        werte.Add(wert);
                        Match span = Spannweite.Match(zelle.Groups[2].Value);
                        int breite;
                        // A colspan of 3 adds 2 empty cells after the value; at most 99 are added
                        // for one cell.
                        if (span.Success && int.TryParse(span.Groups[1].Value, out breite))
                            for (int i = 1; i < Math.Min(breite, 100); i++) werte.Add(string.Empty);
                    }
                    // Rows without td or th cells are left out.
                    if (werte.Count > 0) tabelle.Add(werte);
                }
                return Fertig(tabelle);
            }

            // UTF-8, UTF-16 mit Byte-Order-Marke oder Angabe im Kopf, sonst UTF-8, sonst Windows-1252.
            private static string Text(byte[] d)
            {
                // A UTF-8 byte-order mark is checked first and removed from the text.
                if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF) return Encoding.UTF8.GetString(d, 3, d.Length - 3);
                if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE) return Encoding.Unicode.GetString(d, 2, d.Length - 2);
                // The charset declaration is searched in the first 2048 bytes, decoded as ASCII.
                Match kopf = Zeichensatz.Match(Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 2048)));
                if (kopf.Success)
                {
                    // An encoding name that Encoding.GetEncoding does not know throws
                    // ArgumentException and falls through to the next attempt.
                    try { return Encoding.GetEncoding(kopf.Groups[1].Value).GetString(d); } catch (ArgumentException) {}
                }
                // The strict decoder throws on invalid UTF-8, which switches decoding to code page
                // 1252.
                try { return new UTF8Encoding(false, true).GetString(d); }
                catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(d); }
            }

            /// <summary>
            /// Takes the encoding name directly after "charset=", with or without a quote.
            /// </summary>
            private static readonly Regex Zeichensatz = new Regex(@"charset\s*=\s*[""']?([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
