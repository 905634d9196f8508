/*
 * Extracts plain text from a Word 97–2003 binary document stored in a compound file. The path
 * overload of Lies reads the whole file up to 100 MB, the byte overload turns parsing exceptions
 * into a damage reason, and Text checks the signature, document header and stream names before
 * walking the piece table and joining each text piece from the WordDocument stream. Saeubern then
 * drops field instructions and maps Word control characters to newlines and tabs. An empty reason
 * means success; the interface method turns a non-empty reason into NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using static PribeNex.Tabellenleser;

namespace PribeNex
{
    /// <summary>
    /// Text eines Word-Dokuments im Format 97–2003 (Strom WordDocument plus Tabellenstrom
    /// in der zusammengesetzten Datei). Gelesen wird die Stücktabelle; je Textstück die
    /// UTF-16-LE- oder Kodepage-1252-Fassung. Von Feldern bleibt nur das Ergebnis, die
    /// Feldanweisung fällt weg. Word selbst wird nicht gebraucht.
    /// </summary>
    public sealed class Word97Leser : ITextextraktor
    {
        /// <summary>
        /// Field begin, separator and end marks in the raw text, used by Saeubern.
        /// </summary>
        private const char FeldEin = '\u0013';
        private const char FeldMitte = '\u0014';
        private const char FeldAus = '\u0015';

        public IEnumerable<string> Endungen { get { return new[] { ".doc", ".dot" }; } }

        public string Lies(string pfad, CancellationToken abbruch)
        {
            string grund;
            string text = Lies(pfad, out grund, abbruch);
            // Every path of the static Lies sets grund to a string, empty on success, so any
            // non-empty reason means failure.
            if (grund.Length > 0) throw new NotSupportedException(grund);
            return text;
        }

        /// <summary>
        /// Liest das Dokument. Ist es nicht lesbar, ist der Text leer und der Grund nennt
        /// die Ursache; sonst ist der Grund leer.
        /// </summary>
        public static string Lies(string pfad, out string grund, CancellationToken abbruch = default(CancellationToken))
        {
            byte[] daten; int stuecke;
            try
            {
                long groesse = new FileInfo(pfad).Length;
                // 104857600 bytes is 100 MB; e.g. a 150,000,000-byte file reports 143 MB.
                if (groesse > 104857600L)
                {
                    grund = "Die Word-Datei ist " + (groesse / 1048576).ToString() + " MB groß, mehr als "
                        + "100 MB liest das Programm nicht.";
                    return string.Empty;
                }
                using (var f = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    daten = new byte[f.Length];
                    int gelesen = 0, r;
                    while (gelesen < daten.Length && (r = f.Read(daten, gelesen, daten.Length - gelesen)) > 0) gelesen += r;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException || ex is SecurityException)
            { grund = "Die Word-Datei lässt sich nicht öffnen: " + ex.Message; return string.Empty; }
            return Lies(daten, out grund, out stuecke, abbruch);
        }

        private const string Verschluesselt = "Die Word-Datei ist mit einem Kennwort geschützt (verschlüsselt); ohne Kennwort ist ihr Text nicht lesbar.";
        private const string Beschaedigt = "Die Word-Datei ist beschädigt: Verweise im Dokument zeigen ins Leere.";

        /// <summary>
        /// OperationCanceledException is not in the filter, so cancellation propagates; only
        /// malformed-data exceptions become Beschaedigt with zero pieces.
        /// </summary>
        internal static string Lies(byte[] d, out string grund, out int stuecke, CancellationToken abbruch)
        {
            stuecke = 0;
            try { return Text(d, out grund, out stuecke, abbruch); }
            catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is OverflowException
                || ex is System.IO.InvalidDataException || ex is System.IO.EndOfStreamException
                || ex is System.Text.DecoderFallbackException)
            { grund = Beschaedigt; stuecke = 0; return string.Empty; }
        }

        private static string Text(byte[] d, out string grund, out int stuecke, CancellationToken abbruch)
        {
            stuecke = 0;
            // Fremdformat returns empty only for the compound-file signature, otherwise a reason
            // naming the other format.
            grund = Fremdformat(d);
            if (grund.Length > 0) return string.Empty;
            byte[] word = Xls.Strom(d, "WordDocument");
            if (word == null)
            {
                // With no WordDocument stream but an EncryptedPackage stream, the file is reported
                // as encrypted.
                grund = Xls.Strom(d, "EncryptedPackage") != null
                    ? Verschluesselt
                    : "In der Datei fehlt der Text (Strom WordDocument): sie ist beschädigt oder kein Word-Dokument.";
                return string.Empty;
            }
            // wIdent des Dokumentkopfs
            if (word.Length < 512 || BitConverter.ToUInt16(word, 0) != 0xA5EC) { grund = Beschaedigt; return string.Empty; }
            int nFib = BitConverter.ToUInt16(word, 2);
            if (nFib < 0xC0)   // Word 6.0 / 95
            {
                grund = "Die Datei stammt aus Word 6.0 oder Word 95; dieses ältere Format liest das Programm nicht. In Word als .docx speichern.";
                return string.Empty;
            }
            int wFlags = BitConverter.ToUInt16(word, 10);
            // Bit 0x0100 of the flags word is taken as encryption; bit 0x0200 chooses between the
            // 1Table and 0Table stream.
            if ((wFlags & 0x0100) != 0) { grund = Verschluesselt; return string.Empty; }
            string tabellenstrom = (wFlags & 0x0200) != 0 ? "1Table" : "0Table";   // fWhichTblStm
            byte[] tab = Xls.Strom(d, tabellenstrom);
            if (tab == null) { grund = Beschaedigt; return string.Empty; }

            // Dokumentkopf: Blöcke mit 16- und 32-Bit-Werten überspringen, dann folgen die
            // Verweise; Eintrag 66 ist Lage und Länge der Stücktabelle (fcClx/lcbClx)
            int h = 32 + 2 + 2 * BitConverter.ToUInt16(word, 32);
            // Example: a 16-bit count of 14 at offset 32 gives h = 32 + 2 + 28 = 62; a 32-bit
            // count of 22 there gives h = 62 + 2 + 88 = 152, where the entry count sits, and the
            // entries start at 154.
            h += 2 + 4 * BitConverter.ToUInt16(word, h);
            ushort anzahlVerweise = BitConverter.ToUInt16(word, h);
            int verweise = h + 2;
            // Entries are read as four-byte values, position then length; index 66 and 67 need 68
            // values inside the stream and a count of at least 34.
            if (anzahlVerweise < 34 || verweise + 68 * 4 > word.Length) { grund = Beschaedigt; return string.Empty; }

            long clxStart = BitConverter.ToUInt32(word, verweise + 66 * 4);
            long clxLaenge = BitConverter.ToUInt32(word, verweise + 66 * 4 + 4);
            // Under 5 bytes there is no room for the type byte and size; the whole block must lie
            // inside the table stream.
            if (clxLaenge < 5 || clxStart + clxLaenge > tab.Length) { grund = Beschaedigt; return string.Empty; }

            int pos = (int)clxStart, clxEnde = (int)(clxStart + clxLaenge);
            // Type-1 blocks have a type byte and a 16-bit length, so each is skipped by 3 plus its
            // length.
            while (pos + 3 <= clxEnde && tab[pos] == 1)   // 0x01 := Formatierungsblock, überspringen
                pos += 3 + BitConverter.ToUInt16(tab, pos + 1);
            if (pos + 5 > clxEnde || tab[pos] != 2) { grund = Beschaedigt; return string.Empty; }   // 0x02 := Text Piece Table

            int groesse = BitConverter.ToInt32(tab, pos + 1);
            int start = pos + 5;
            // The table holds n+1 four-byte character positions followed by n eight-byte
            // descriptors, so its size is 12n + 4; 16 is the smallest, one piece, and 28 gives n =
            // 2.
            if (groesse < 16 || (groesse - 4) % 12 != 0 || (long)start + groesse > tab.Length)
            { grund = Beschaedigt; return string.Empty; }

            int n = (groesse - 4) / 12;
            stuecke = n;
            Encoding ansi = Encoding.GetEncoding(1252);
            var teil = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                abbruch.ThrowIfCancellationRequested();
                // Piece i covers character positions c0 up to c1, which must not decrease.
                int c0 = BitConverter.ToInt32(tab, start + 4 * i), c1 = BitConverter.ToInt32(tab, start + 4 * (i + 1));
                if (c1 < c0) { grund = Beschaedigt; stuecke = 0; return string.Empty; }
                long chars = (long)c1 - c0;

                // Stückbeschreibung: Lage im WordDocument-Strom und ob komprimiert (1252)
                uint pcd = BitConverter.ToUInt32(tab, start + 4 * (n + 1) + 8 * i + 2);
                bool komprimiert = (pcd & 0x40000000u) != 0;
                long fc = komprimiert ? (pcd & 0x3FFFFFFFu) / 2 : (pcd & 0x3FFFFFFFu);
                // The descriptor follows the n+1 positions, its offset word 2 bytes in. Example:
                // 0x40000800 has bit 30 set, so fc = 0x800 / 2 = 1024 and 10 characters take 10
                // bytes of code page 1252 from offset 1024; without the bit, fc is 0x800 and 10
                // characters take 20 bytes of UTF-16 LE.
                long bytes = komprimiert ? chars : 2L * chars;
                if (fc + bytes > word.Length) { grund = Beschaedigt; stuecke = 0; return string.Empty; }

                teil.Append(komprimiert ? ansi.GetString(word, (int)fc, (int)bytes) : Encoding.Unicode.GetString(word, (int)fc, (int)bytes));
                // The check follows the append, so the text can exceed Textauszug.HoechsteZeichen
                // by up to one piece; later pieces are skipped.
                if (teil.Length > Textauszug.HoechsteZeichen) break;
            }
            return Saeubern(teil.ToString());
        }

        private static string Fremdformat(byte[] d)
        {
            bool cfb = d.Length >= 512;
            byte[] kopf = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
            // Needs 512 bytes and the fixed eight-byte compound-file signature; anything else gets
            // a format-specific reason.
            for (int i = 0; cfb && i < kopf.Length; i++) cfb = d[i] == kopf[i];
            if (cfb) return string.Empty;
            string anfang = Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 1024)).TrimStart();
            if (anfang.StartsWith("{\\rtf", StringComparison.Ordinal))
                return "Die Datei ist ein RTF-Dokument mit der Endung .doc; RTF liest das Programm nicht. In Word als .docx speichern.";
            // A ZIP start with the bytes P and K marks a docx renamed to .doc.
            if (d.Length >= 4 && d[0] == 0x50 && d[1] == 0x4B)
                return "Die Datei ist ein Word-Dokument im neuen Format (docx) mit der Endung .doc; nach dem Umbenennen in .docx wird sie gelesen.";
            if (anfang.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 || anfang.IndexOf("MIME-Version", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Die Datei ist eine Webseite (HTML oder MHT) mit der Endung .doc; diese liest das Programm nicht.";
            return "Die Datei ist kein Word-97–2003-Dokument oder ist beschädigt.";
        }

        /// <summary>Feldanweisungen weg, Steuerzeichen zu Zeilenumbruch oder Tabulator.</summary>
        private static string Saeubern(string roh)
        {
            var s = new StringBuilder(roh.Length);
            // Each open field is pushed, true while its instruction runs and false once the
            // separator turned it to the result; offeneAnweisungen counts the true entries, so
            // text is dropped while any instruction is open, also an outer one around a nested
            // field.
            var inAnweisung = new Stack<bool>(); // je offenem Feld: steht es noch in der Anweisung?
            int offeneAnweisungen = 0;
            for (int i = 0; i < roh.Length; i++)
            {
                char c = roh[i];
                if (c == FeldEin) { inAnweisung.Push(true); offeneAnweisungen++; }
                else if (c == FeldMitte)
                {   // ab hier folgt das sichtbare Feldergebnis
                    if (inAnweisung.Count > 0 && inAnweisung.Peek()) { inAnweisung.Pop(); inAnweisung.Push(false); offeneAnweisungen--; }
                }
                else if (c == FeldAus)
                {   // ein Feld ohne Trennzeichen endet noch in der Anweisung
                    // Pop reports whether the field was still in its instruction; only then does
                    // the counter drop.
                    if (inAnweisung.Count > 0 && inAnweisung.Pop()) offeneAnweisungen--;
                }
                else if (offeneAnweisungen > 0) { }
                else
                {
                    switch (c)
                    {
                        case '\r': case '\n': case '\v': case '\f': case '\u000E':
                            s.Append('\n'); break;
                        case '\u0007': // Zellenende; zwei hintereinander beenden die Tabellenzeile
                            if (i + 1 < roh.Length && roh[i + 1] == '\u0007') { s.Append('\n'); i++; }
                            else s.Append('\t');
                            break;
                        case '\t': s.Append('\t'); break;
                        case '\u001E': s.Append('-'); break; // geschützter Bindestrich
                        case '\u00A0': s.Append(' '); break;
                        // Other control characters below space are dropped.
                        default: if (c >= ' ') s.Append(c); break;
                    }
                }
            }
            return s.ToString();
        }
    }
}
