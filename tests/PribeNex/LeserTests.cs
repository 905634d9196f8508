/*
 * These tests write sample bytes into files under a folder object that the class owns, then check
 * what the library's readers return for them. Spreadsheet, Word, CSV and plain-text readers are
 * each fed valid, mislabelled and damaged content. Because xUnit builds a new instance for each
 * test and then calls Dispose, every test gets its own folder. Paths are reused within a test, and
 * each write replaces the earlier content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>Tabellenleser, Textauszug with Word97Leser, Textkodierung and Csv on files they make.</summary>
    public class LeserTests : IDisposable
    {
        /// <summary>
        /// The folder lives for one test only and is released in Dispose below.
        /// </summary>
        readonly Kern.Ordner ordner = new Kern.Ordner();

        public void Dispose() { ordner.Dispose(); }

        /// <summary>
        /// Writes the bytes to the named file, replacing any file already there, and returns the
        /// path. Callers such as grund and the encoding loop depend on that overwrite.
        /// </summary>
        string Datei(string name, byte[] inhalt)
        {
            string pfad = ordner.Datei(name);
            File.WriteAllBytes(pfad, inhalt);
            return pfad;
        }

        /// <summary>
        /// Joins the cells of a row with "|" and the rows with " / ", so an empty cell stays
        /// visible: "0.3||Stammkunde" is three cells with an empty middle one.
        /// </summary>
        static string Tabelle(List<List<string>> zeilen) { return string.Join(" / ", zeilen.Select(z => string.Join("|", z))); }

        [Fact]
        public void TabellenleserLiestXlsxXlsUndHtmlRechteckig()
        {
            // Named .xls, but the content decides.
            Assert.Equal("Name|Geburtstag|Notiz / Müller|1993-07-14|WAHR / 0.3||Stammkunde",
                Tabelle(Tabellenleser.Lies(Datei("kunden.xls", Musterdateien.Xlsx()))));
            // SST continued as UTF-16, RK/MULRK, a negative "date", a formula's text and one's boolean; the second sheet is left out.
            Assert.Equal("Name|Grüße| / -12.5|1993-07-14| / 4.07|-3|Köln / Summe|WAHR|",
                Tabelle(Tabellenleser.Lies(Datei("kunden.bin", Musterdateien.Xls()))));
            // The colspan=2 header is expected to add an empty third cell ("Konto|Stand|"). The
            // empty <tr></tr> is expected to add no row.
            string html = "<html><head><meta charset=\"windows-1252\"></head><table><tr><th>Konto</th><th colspan=2>Stand</th></tr>"
                + "<tr><td>Giro &amp;<br>Spar</td><td>1.234,50</td><td>€</td></tr><tr></tr></table></html>";
            Assert.Equal("html", Tabellenleser.Art(Datei("k.htm", Encoding.GetEncoding(1252).GetBytes(html))));
            // This reads the path written on the line above, so the two lines must stay in this
            // order.
            Assert.Equal("Konto|Stand| / Giro & Spar|1.234,50|€", Tabelle(Tabellenleser.Lies(ordner.Datei("k.htm"))));
            // Saved as UTF-16 with its byte-order mark.
            Assert.Equal("Konto|Stand| / Giro & Spar|1.234,50|€",
                Tabelle(Tabellenleser.Lies(Datei("k16.htm", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(html)).ToArray()))));
        }

        [Fact]
        public void TabellenleserWeistFremdeUndBeschaedigteDateienAb()
        {
            // Three rejections: text named .xlsx, an empty file, and a compound file with no
            // Workbook stream, whose message must name that stream.
            Assert.Throws<InvalidDataException>(() => Tabellenleser.Lies(Datei("notiz.xlsx", Encoding.UTF8.GetBytes("nur Text"))));
            Assert.Throws<InvalidDataException>(() => Tabellenleser.Lies(Datei("leer.xls", new byte[0])));
            byte[] ohneMappe = Musterdateien.Verbunddatei(new KeyValuePair<string, byte[]>("Daten", new byte[10]));
            Exception fehler = Assert.Throws<InvalidDataException>(() => Tabellenleser.Lies(Datei("ohne.xls", ohneMappe)));
            Assert.Contains("Workbook", fehler.Message);
        }

        [Fact]
        public void TextauszugLiestOfficeWord97UndCsvUndKenntNichtJedeEndung()
        {
            Assert.Equal("Die Rechnung ist bis zum Monatsende zu zahlen, und wir bitten um eine kurze Antwort.\nBetrag:\t120 Euro\nKonto bei der Sparkasse\n"
                + "The invoice must be paid by the end of the month, and we would like a short answer from you.\nKopfzeile",
                Textauszug.Lies(Datei("brief.docx", Musterdateien.Docx())));
            // Field instructions drop out, the result stays; both piece encodings are read.
            Assert.Equal("Sehr geehrte Frau Müller,\nSeite 1\nZahlbar in € — danke.",
                Textauszug.Lies(Datei("brief.doc", Musterdateien.Word97("Sehr geehrte Frau Müller,\rSeite \u0013 PAGE \u00141\u0015\r", "Zahlbar in € — danke.\r"))));
            // The separator here is ';'. The spaces around the quoted field are expected to be
            // trimmed, and the final CRLF adds no row.
            Assert.Equal("Titel | Benutzer\nBank, privat | anna", Textauszug.Lies(Datei("liste.csv", Encoding.UTF8.GetBytes("Titel;Benutzer\r\n\"Bank, privat\" ; anna\r\n"))));
            // This is the same workbook as the .xls case above. Here cells are joined by tabs and
            // rows by newlines, and trailing empty cells are dropped: "Name|Grüße|" becomes
            // "Name\tGrüße".
            Assert.Equal("Name\tGrüße\n-12.5\t1993-07-14\n4.07\t-3\tKöln\nSumme\tWAHR", Textauszug.Lies(Datei("k.xls", Musterdateien.Xls())));
            // Kann is asked before anything is written to this path.
            Assert.False(Textauszug.Kann(ordner.Datei("bild.png")));
            Assert.Throws<NotSupportedException>(() => Textauszug.Lies(Datei("bild.png", new byte[] { 1 })));
            Assert.Contains(".doc", Textauszug.Endungen);
        }

        sealed class EigenerLeser : ITextextraktor
        {
            public IEnumerable<string> Endungen { get { return new[] { "LOG" }; } }
            public string Lies(string pfad, CancellationToken abbruch) { return "  eigen\r\n\r\n\r\n\r\nText\0  "; }
        }

        [Fact]
        public void AngemeldeterLeserGehtVorUndSeinTextWirdBereinigt()
        {
            // A registered reader stays for the process; only this test reads a .log file.
            string pfad = Datei("x.log", Encoding.ASCII.GetBytes("eingebaut"));
            Textauszug.Registriere(new EigenerLeser());
            Assert.Equal("eigen\n\nText", Textauszug.Lies(pfad));
        }

        [Fact]
        public void Word97LeserNenntDenGrundStattTextLeserZuLiefern()
        {
            // Writes the bytes to d.doc and returns the reason from the out parameter. An empty
            // reason means the text was read.
            Func<byte[], string> grund = d => { Word97Leser.Lies(Datei("d.doc", d), out string g); return g; };
            Assert.Equal("", grund(Musterdateien.Word97("Text\r", "")));
            // The schalter and nFib values go to Musterdateien. The expected reasons mention
            // Kennwort and Word 95.
            Assert.Contains("Kennwort", grund(Musterdateien.Word97("x", "y", schalter: 0x0300)));
            Assert.Contains("Word 95", grund(Musterdateien.Word97("x", "y", nFib: 0x65)));
            Assert.Contains("RTF", grund(Encoding.ASCII.GetBytes("{\\rtf1 Hallo}")));
            Assert.Contains("docx", grund(Musterdateien.Docx()));
            // The FIB gives the piece table a length past the end of the table stream.
            byte[] kaputt = Musterdateien.Word97("x", "y");
            // Finds the first index where 0xEC is followed by 0xA5 and sets the byte 154 + 264 + 5
            // = 423 positions later to 0x10. First throws if that pair never occurs.
            kaputt[Enumerable.Range(0, kaputt.Length).First(i => kaputt[i] == 0xEC && kaputt[i + 1] == 0xA5) + 154 + 33 * 8 + 5] = 0x10;
            Assert.Contains("beschädigt", grund(kaputt));
            Assert.Contains("fehlt der Text", grund(Musterdateien.Verbunddatei(new KeyValuePair<string, byte[]>("Daten", new byte[1]))));
            Assert.Throws<NotSupportedException>(() => new Word97Leser().Lies(ordner.Datei("d.doc"), CancellationToken.None));
        }

        [Fact]
        public void SpracheNachHaeufigenWoertern()
        {
            string deutsch = "Die Rechnung ist bis zum Monatsende zu zahlen, und wir bitten um eine Antwort.";
            string englisch = "The invoice must be paid by the end of the month, and we would like an answer.";
            Assert.Equal("deu", Textauszug.Sprache(deutsch));
            Assert.Equal("eng", Textauszug.Sprache(englisch));
            // Names and a number match no frequent word, so the result is "unbekannt".
            Assert.Equal("unbekannt", Textauszug.Sprache("Anna Berlin 12345"));
            Assert.Equal("deu", Textauszug.Sprache("Grüße"));
            // The paragraph that holds only "12345" is expected to stay attached to the German
            // part before it.
            IList<Sprachanteil> teile = Textauszug.NachSprache(deutsch + "\n\n12345\n\n" + englisch);
            Assert.Equal(new[] { "deu", "eng" }, teile.Select(t => t.Sprache));
            Assert.Equal(deutsch + "\n\n12345", teile[0].Text);
            Assert.Equal("Griechisch / gr", Textauszug.SpracheName("ell") + " / " + Textauszug.SpracheKurz("ell"));
            // The result has 18 characters, within the limit of 20, and is cut after a whole word
            // with an ellipsis added.
            Assert.Equal("Die Rechnung ist …", Textauszug.Kurz(deutsch, 20));
        }

        [Fact]
        public void KodierungNachMarkeDannNullbytesDannUtf8Sonst1252()
        {
            string text = "Grüße aus Köln";
            Func<Encoding, bool, byte[]> bytes = (k, marke) => (marke ? k.GetPreamble() : new byte[0]).Concat(k.GetBytes(text)).ToArray();
            // byte[] keys compare by reference, so all eight entries stay distinct. Each is a test
            // case, not a lookup.
            var faelle = new Dictionary<byte[], string>
            {
                { bytes(new UTF8Encoding(true), true), "utf-8" }, { bytes(Encoding.Unicode, true), "utf-16" },
                { bytes(Encoding.BigEndianUnicode, true), "utf-16BE" }, { bytes(Encoding.UTF32, true), "utf-32" },
                { bytes(Encoding.UTF8, false), "utf-8" }, { bytes(Encoding.Unicode, false), "utf-16" },
                { bytes(Encoding.BigEndianUnicode, false), "utf-16BE" }, { bytes(Encoding.GetEncoding(1252), false), "Windows-1252" },
            };
            foreach (KeyValuePair<byte[], string> fall in faelle)
            {
                Assert.Equal(fall.Value, Textkodierung.Erkenne(fall.Key).WebName);
                // t.txt is rewritten on each pass. The decoded text must match without any
                // byte-order mark.
                Assert.Equal(text, Textkodierung.LiesDatei(Datei("t.txt", fall.Key)));
            }
            // UTF-16 of plain Latin letters is valid UTF-8 as well; its zero bytes decide.
            Assert.Equal("Gruesse aus Koeln", Textkodierung.LiesDatei(Datei("l.txt", Encoding.Unicode.GetBytes("Gruesse aus Koeln"))));
            // A multi-byte sequence cut at the end still counts as UTF-8; an overlong form does not.
            Assert.Equal("utf-8", Textkodierung.Erkenne(new byte[] { 0x41, 0xC3 }).WebName);
            // 0xC0 0x80 is an overlong two-byte form, so detection falls back to Windows-1252.
            Assert.Equal("Windows-1252", Textkodierung.Erkenne(new byte[] { 0x41, 0xC0, 0x80 }).WebName);
        }

        [Fact]
        public void CsvFasstTrennzeichenZeilenumbruecheUndDoppelteAnfuehrungszeichen()
        {
            // The blank line after the first row is expected to be skipped, and the quoted newline
            // kept. The lone ";" gives two empty cells, and the unterminated quote at the end
            // gives a row that joins to "".
            List<List<string>> zeilen = Csv.ZerlegeText("a;\"b;c\";\"d\"\"e\"\r\n\r\n\"mehr\nzeilig\"; x \n;\n\"");
            Assert.Equal(new[] { "a|b;c|d\"e", "mehr\nzeilig| x ", "|", "" }, zeilen.Select(z => string.Join("|", z)));
            // With trimming on, the spaces inside the quoted " y z " are removed too, and the
            // trailing comma adds an empty last cell.
            Assert.Equal(new[] { "x", "y z", "" }, Csv.ZerlegeZeile(" x ,\" y z \",", ',', true));
            // A null line gives no cells.
            Assert.Empty(Csv.ZerlegeZeile(null));
        }
    }
}
