/*
 * Builds in-memory sample documents for the PribeNex readers, plus a one-shot SMTP server for the
 * mail tests. Zip assembles the Open XML packages for Xlsx and Docx. Verbunddatei wraps named
 * streams into a compound file, and Word97 and Xls fill those streams with hand-laid binary
 * records. SmtpKonfig writes the mail configuration the library reads, with the password encrypted
 * under a freshly generated key. MiniSmtp accepts exactly one connection on a free loopback port
 * and records what the client sends; apart from SmtpKonfig, the builders only return byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PribeNex;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>
    /// Small sample files for the PribeNex readers, built the way the readers parse them
    /// (shared with examples/PribeNexBeispiel).
    /// </summary>
    internal static class Musterdateien
    {
        /// <summary>A ZIP archive from name/content pairs.</summary>
        internal static byte[] Zip(params string[] nameUndInhalt)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Entries are taken as name/content pairs, so an odd argument count fails on the
                // missing content. The archive is opened with leaveOpen and disposed before
                // ToArray, because ZipArchive writes its central directory only on dispose.
                // Contents are written as UTF-8 without a byte order mark.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    for (int i = 0; i < nameUndInhalt.Length; i += 2)
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(nameUndInhalt[i]).Open(), new UTF8Encoding(false)))
                            w.Write(nameUndInhalt[i + 1]);
                return ms.ToArray();
            }
        }

        const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        /// <summary>
        /// Namespace URIs of the Open XML standard, shared by the parts below.
        /// </summary>
        const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string P = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Sheet: Name | Geburtstag | Notiz / Müller | 1993-07-14 (date style) | WAHR / 0.3 | (gap) | inline.
        /// </summary>
        internal static byte[] Xlsx()
        {
            // Shared string 2 is split over two rich-text runs, so a reader must join them. The
            // second cell style uses built-in number format 14, which is what makes B2's serial
            // 34164 a date. Row 3 skips column B, and A3 carries no type attribute, so its value
            // is read as a plain number.
            return Zip(
                "[Content_Types].xml", Xml + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>",
                "xl/workbook.xml", Xml + "<workbook xmlns=\"" + S + "\" xmlns:r=\"" + R + "\"><sheets><sheet name=\"Kunden\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                "xl/_rels/workbook.xml.rels", Xml + "<Relationships xmlns=\"" + P + "\"><Relationship Id=\"rId1\" Type=\"" + R + "/worksheet\" Target=\"worksheets/blatt1.xml\"/></Relationships>",
                "xl/sharedStrings.xml", Xml + "<sst xmlns=\"" + S + "\"><si><t>Name</t></si><si><t>Geburtstag</t></si><si><r><t>Mül</t></r><r><t>ler</t></r></si></sst>",
                "xl/styles.xml", Xml + "<styleSheet xmlns=\"" + S + "\"><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/></cellXfs></styleSheet>",
                "xl/worksheets/blatt1.xml", Xml + "<worksheet xmlns=\"" + S + "\"><sheetData>"
                    + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"inlineStr\"><is><t>Notiz</t></is></c></row>"
                    + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"B2\" s=\"1\"><v>34164</v></c><c r=\"C2\" t=\"b\"><v>1</v></c></row>"
                    + "<row r=\"3\"><c r=\"A3\"><v>0.30000000000000004</v></c><c r=\"C3\" t=\"inlineStr\"><is><t>Stammkunde</t></is></c></row>"
                    + "</sheetData></worksheet>");
        }

        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        /// <summary>A .docx with a German and an English paragraph, a tab, a line break and a header.</summary>
        internal static byte[] Docx()
        {
            // The first paragraph splits one sentence over two runs, the second mixes a tab and a
            // line break inside one run, and an empty paragraph sits before the English one; the
            // header is a separate part.
            return Zip(
                "[Content_Types].xml", Xml + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>",
                "word/document.xml", Xml + "<w:document xmlns:w=\"" + W + "\"><w:body>"
                    + "<w:p><w:r><w:t xml:space=\"preserve\">Die Rechnung ist </w:t></w:r><w:r><w:t>bis zum Monatsende zu zahlen, und wir bitten um eine kurze Antwort.</w:t></w:r></w:p>"
                    + "<w:p><w:r><w:t>Betrag:</w:t><w:tab/><w:t>120 Euro</w:t><w:br/><w:t>Konto bei der Sparkasse</w:t></w:r></w:p>"
                    + "<w:p/><w:p><w:r><w:t>The invoice must be paid by the end of the month, and we would like a short answer from you.</w:t></w:r></w:p>"
                    + "</w:body></w:document>",
                "word/header1.xml", Xml + "<w:hdr xmlns:w=\"" + W + "\"><w:p><w:r><w:t>Kopfzeile</w:t></w:r></w:p></w:hdr>");
        }

        /// <summary>
        /// An OLE2 compound file (version 3, 512-byte sectors) holding the streams. Each stream is
        /// padded to at least 4096 bytes, so none goes to the mini stream; one FAT sector, so at most
        /// 64 KB in all.
        /// </summary>
        internal static byte[] Verbunddatei(params KeyValuePair<string, byte[]>[] stroeme)
        {
            // Values from the compound file format for a free sector and for the end of a sector
            // chain.
            const uint Frei = 0xFFFFFFFF, Ende = 0xFFFFFFFE;
            List<byte[]> inhalte = stroeme.Select(s =>
            {
                // Content is rounded up to whole 512-byte sectors and to at least 4096 bytes, the
                // mini stream cutoff written in the header. For example, 100 bytes become 4096 and
                // 5000 bytes become 5120. The directory entry later records this padded length.
                byte[] b = new byte[Math.Max(4096, (s.Value.Length + 511) / 512 * 512)];
                s.Value.CopyTo(b, 0);
                return b;
            }).ToList();
            // A directory entry is 128 bytes, so a sector holds four, and the root plus n streams
            // need (n + 4) / 4 sectors. For example, two streams give three entries and one
            // sector; four streams give five entries and two sectors.
            int verzeichnis = (stroeme.Length + 4) / 4;
            // Sector 0 is the FAT sector itself and is marked as such. Directory and stream
            // sectors follow from sector 1 in the order they are chained here.
            List<uint> fat = new List<uint> { 0xFFFFFFFD };
            // kette appends n entries in which the entry at index k holds k + 1, pointing to the
            // next sector, and the last entry holds end-of-chain.
            Action<int> kette = n => { for (int i = 0; i < n; i++) fat.Add(i + 1 < n ? (uint)fat.Count + 1 : Ende); };
            kette(verzeichnis);
            List<uint> anfaenge = new List<uint>();
            // Each stream starts at the sector index the FAT has reached. For Word97, the
            // directory takes sector 1, 1Table sectors 2 to 9 and WordDocument sectors 10 to 17,
            // giving 18 entries.
            foreach (byte[] b in inhalte) { anfaenge.Add((uint)fat.Count); kette(b.Length / 512); }
            // One FAT sector holds 128 four-byte entries, which limits the whole file to 128
            // sectors including FAT and directory; unused entries are marked free.
            if (fat.Count > 128) throw new ArgumentException("zu groß für einen FAT-Sektor");
            while (fat.Count < 128) fat.Add(Frei);

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            w.Write(new byte[16]);
            w.Write((ushort)0x3E); w.Write((ushort)3); w.Write((ushort)0xFFFE); w.Write((ushort)9); w.Write((ushort)6);
            w.Write(new byte[6]);
            // Directory sectors (0 in version 3), FAT sectors, first directory sector, transaction.
            w.Write(0); w.Write(1); w.Write(1); w.Write(0);
            // Mini stream cutoff, no MiniFAT, no DIFAT chain; the header's DIFAT names FAT sector 0.
            w.Write(4096); w.Write(Ende); w.Write(0); w.Write(Ende); w.Write(0);
            // The 109 DIFAT slots end the header at exactly 512 bytes, so sector 0, the FAT,
            // starts directly behind it.
            w.Write(0u);
            for (int i = 1; i < 109; i++) w.Write(Frei);
            // The write order is FAT, then directory sectors, then stream contents, which matches
            // the sector numbers assigned in fat above.
            foreach (uint f in fat) w.Write(f);
            // Root entry, then the streams as a chain of right siblings.
            Eintrag(w, "Root Entry", 5, stroeme.Length > 0 ? 1u : Frei, Frei, Ende, 0);
            // Entry i + 1 names entry i + 2 as its right sibling and the last stream names none,
            // forming a one-sided tree that is walked from the root's child.
            for (int i = 0; i < stroeme.Length; i++)
                Eintrag(w, stroeme[i].Key, 2, Frei, i + 1 < stroeme.Length ? (uint)i + 2 : Frei, anfaenge[i], inhalte[i].Length);
            // Unused slots of the last directory sector get empty type-0 entries, so the directory
            // fills whole sectors.
            for (int i = stroeme.Length + 1; i < verzeichnis * 4; i++) Eintrag(w, "", 0, Frei, Frei, 0, 0);
            foreach (byte[] b in inhalte) w.Write(b);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes one 128-byte directory entry. Its fields are the UTF-16 name in a 64-byte field,
        /// the name's byte length including a two-byte terminator (0 for an empty name), type, a
        /// flag byte, left sibling none, right sibling, child, 36 zero bytes, start sector and
        /// size. A name longer than 32 characters does not fit the field and makes CopyTo throw.
        /// </summary>
        static void Eintrag(BinaryWriter w, string name, byte typ, uint kind, uint rechts, uint anfang, int laenge)
        {
            byte[] n = new byte[64];
            Encoding.Unicode.GetBytes(name).CopyTo(n, 0);
            w.Write(n);
            w.Write((ushort)(name.Length == 0 ? 0 : name.Length * 2 + 2));
            w.Write(typ); w.Write((byte)1);
            w.Write(0xFFFFFFFF); w.Write(rechts); w.Write(kind);
            w.Write(new byte[36]);
            w.Write(anfang); w.Write(laenge); w.Write(0);
        }

        static KeyValuePair<string, byte[]> Strom(string name, byte[] inhalt) { return new KeyValuePair<string, byte[]>(name, inhalt); }

        /// <summary>
        /// A Word 97 document: the FIB and two text pieces (cp1252 and UTF-16) in WordDocument, the piece
        /// table (after one formatting block) in 1Table.
        /// </summary>
        internal static byte[] Word97(string ansi, string unicode, ushort nFib = 0xC1, ushort schalter = 0x0200)
        {
            // WordDocument is one 4096-byte buffer with header words at fixed offsets. The cp1252
            // text starts at 1024 and the UTF-16 text at 2048, so the UTF-16 text may hold at most
            // 1024 characters before CopyTo throws.
            byte[] word = new byte[4096];
            // u16 stores a 16-bit value little-endian at a byte offset; nFib and schalter let a
            // test vary the two header words they fill.
            Action<int, int> u16 = (stelle, wert) => BitConverter.GetBytes((ushort)wert).CopyTo(word, stelle);
            u16(0, 0xA5EC); u16(2, nFib); u16(10, schalter);
            u16(32, 14); u16(62, 22); u16(152, 93);
            byte[] a = Encoding.GetEncoding(1252).GetBytes(ansi), u = Encoding.Unicode.GetBytes(unicode);
            a.CopyTo(word, 1024);
            u.CopyTo(word, 2048);

            MemoryStream tab = new MemoryStream();
            BinaryWriter t = new BinaryWriter(tab);
            // A first block with a two-byte zero payload comes before the piece table, so a reader
            // has to skip blocks by their length to reach it.
            t.Write((byte)1); t.Write((short)2); t.Write((short)0);
            // The piece table's length is 28 bytes: three 4-byte character positions and two
            // 8-byte piece descriptors.
            t.Write((byte)2); t.Write(4 * 3 + 8 * 2);
            // The positions 0, ansi.Length and the sum of both lengths bound the two pieces; for
            // ansi "Hallo" and unicode "Welt" they are 0, 5 and 9.
            t.Write(0); t.Write(ansi.Length); t.Write(ansi.Length + unicode.Length);
            // Bit 30 of the first piece's file offset marks 8-bit cp1252 text whose real offset is
            // half the stored value, so the flagged 1024 * 2 points at 1024. The second piece's
            // plain 2048 points straight at the UTF-16 text.
            t.Write((short)0); t.Write((1024u * 2) | 0x40000000u); t.Write((short)0);
            t.Write((short)0); t.Write(2048u); t.Write((short)0);
            // fcClx/lcbClx: pair 33 of the FIB's offset table.
            BitConverter.GetBytes(0).CopyTo(word, 154 + 33 * 8);
            BitConverter.GetBytes((int)tab.Length).CopyTo(word, 154 + 33 * 8 + 4);
            // 1Table is listed first, so its directory entry and sectors come before those of
            // WordDocument.
            return Verbunddatei(Strom("1Table", tab.ToArray()), Strom("WordDocument", word));
        }

        /// <summary>
        /// An .xls (BIFF8) workbook: a date format and three XFs, a shared string table continued in a
        /// CONTINUE record that switches to UTF-16 mid-string, and one sheet with LABELSST, NUMBER, RK,
        /// MULRK, LABEL and FORMULAs with a text and a boolean result; a second sheet is not read.
        /// </summary>
        internal static byte[] Xls()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // satz writes one record as a 16-bit type, a 16-bit payload length and the payload.
            // teil collects what a lambda writes into a byte array, so payloads can be built
            // inline.
            Action<int, byte[]> satz = (art, d) => { w.Write((ushort)art); w.Write((ushort)d.Length); w.Write(d); };
            Func<Action<BinaryWriter>, byte[]> teil = f => { MemoryStream m = new MemoryStream(); f(new BinaryWriter(m)); return m.ToArray(); };
            // bof writes version 0x600 and the given type. The first call opens the global part,
            // later calls open the two sheets, and each part is closed by an empty record of type
            // 0x0A.
            Func<ushort, byte[]> bof = art => teil(b => { b.Write((ushort)0x600); b.Write(art); b.Write(new byte[12]); });
            // text writes a 16-bit character count, flag byte 1 for UTF-16 and the UTF-16
            // characters; zelle writes row, column and XF index, all as 16-bit values.
            Func<string, byte[]> text = s => teil(b => { b.Write((ushort)s.Length); b.Write((byte)1); b.Write(Encoding.Unicode.GetBytes(s)); });
            Func<int, int, int, byte[]> zelle = (z, s, xf) => teil(b => { b.Write((ushort)z); b.Write((ushort)s); b.Write((ushort)xf); });

            satz(0x809, bof(0x5));
            // Format 164 is the custom date pattern. The three XF records that follow get indices
            // 0, 1 and 2 and point at formats 0, 14 and 164, so a cell with XF 1 or 2 is a date.
            satz(0x41E, teil(b => { b.Write((ushort)164); b.Write(text("DD.MM.YYYY")); }));
            foreach (int format in new[] { 0, 14, 164 }) satz(0xE0, teil(b => { b.Write((ushort)0); b.Write((ushort)format); b.Write(new byte[16]); }));
            // SST: "Name" (Latin-1), "Straße" (Latin-1), "Grüße" whose last two characters follow in a CONTINUE as UTF-16.
            satz(0xFC, teil(b =>
            {
                // Total and unique string counts, both 3; the third string declares five
                // characters but only three bytes follow in this record, so the reader must carry
                // on in the next one.
                b.Write(3); b.Write(3);
                b.Write((ushort)4); b.Write((byte)0); b.Write(Encoding.ASCII.GetBytes("Name"));
                b.Write((ushort)6); b.Write((byte)0); b.Write(new byte[] { 0x53, 0x74, 0x72, 0x61, 0xDF, 0x65 });
                b.Write((ushort)5); b.Write((byte)0); b.Write(new byte[] { 0x47, 0x72, 0xFC });
            }));
            // The continuation starts with its own flag byte, here 1, so the last two characters
            // are read as UTF-16 although the string began in 8-bit form.
            satz(0x3C, teil(b => { b.Write((byte)1); b.Write(Encoding.Unicode.GetBytes("ße")); }));
            satz(0x0A, new byte[0]);

            satz(0x809, bof(0x10));
            // Row 0 holds SST strings 0 and 2, the second being the string split across the
            // continuation.
            satz(0xFD, teil(b => { b.Write(zelle(0, 0, 0)); b.Write(0); }));
            satz(0xFD, teil(b => { b.Write(zelle(0, 1, 0)); b.Write(2); }));
            satz(0x203, teil(b => { b.Write(zelle(1, 0, 0)); b.Write(-12.5); }));
            // An RK value keeps its number in the upper 30 bits, with bit 1 marking an integer and
            // bit 0 a division by 100. So (34164 << 2) | 2 is the integer 34164 with the date XF
            // 1, (407 << 2) | 3 is 4.07 and (-3 << 2) | 2 is -3.
            satz(0x27E, teil(b => { b.Write(zelle(1, 1, 1)); b.Write((34164 << 2) | 2); }));
            // One record fills row 2 from column 0 up to the closing column 1: XF 0 with 4.07,
            // then XF 2, the custom date format, with -3.
            satz(0xBD, teil(b => { b.Write((ushort)2); b.Write((ushort)0); b.Write((ushort)0); b.Write((407 << 2) | 3); b.Write((ushort)2); b.Write((-3 << 2) | 2); b.Write((ushort)1); }));
            satz(0x204, teil(b => { b.Write(zelle(2, 2, 0)); b.Write(text("Köln")); }));
            // A formula result whose last two bytes are 0xFFFF is not a number. First byte 0 means
            // text, supplied by the record right after the formula; first byte 1 means a boolean
            // whose value is the third byte, here true.
            satz(0x06, teil(b => { b.Write(zelle(3, 0, 0)); b.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0xFF, 0xFF }); b.Write(new byte[6]); }));
            satz(0x207, text("Summe"));
            satz(0x06, teil(b => { b.Write(zelle(3, 1, 0)); b.Write(new byte[] { 1, 0, 1, 0, 0, 0, 0xFF, 0xFF }); b.Write(new byte[6]); }));
            satz(0x0A, new byte[0]);
            // The second sheet holds only SST string 1 and is expected to stay unread.
            satz(0x809, bof(0x10));
            satz(0xFD, teil(b => { b.Write(zelle(0, 0, 0)); b.Write(1); }));
            satz(0x0A, new byte[0]);
            return Verbunddatei(Strom("Workbook", ms.ToArray()));
        }

        /// <summary>
        /// mconfig.bin beside the program, written the way SmtpMail reads it, the password encrypted
        /// with the library's own AesVerschluesselung; schluessel, if given, is stored as the key. Gives its path.
        /// </summary>
        internal static string SmtpKonfig(int port, string kennwort, byte[] schluessel = null)
        {
            // The file is written next to the assembly and replaces any existing one. Strings
            // carry BinaryWriter's length prefix, and each byte array is preceded by its four-byte
            // length.
            string konfig = Path.Combine(Anwendung.GetAssemblyDirectoryName(), "mconfig.bin");
            byte[] eigener = AesVerschluesselung.GenerateKey(), iv = AesVerschluesselung.GenerateIV();
            byte[] geheim = new AesVerschluesselung(eigener, iv).Verschluesseln(kennwort);
            using (BinaryWriter w = new BinaryWriter(File.Create(konfig)))
            {
                w.Write("127.0.0.1"); w.Write(port); w.Write(false); w.Write("versand@example.org");
                w.Write(geheim.Length); w.Write(geheim);
                // If schluessel is given, it is stored instead of the key that encrypted the
                // password, while the IV stays the one actually used.
                w.Write((schluessel ?? eigener).Length); w.Write(schluessel ?? eigener); w.Write(iv.Length); w.Write(iv);
            }
            return konfig;
        }
    }

    /// <summary>
    /// A minimal SMTP server on 127.0.0.1 for one mail: EHLO with AUTH PLAIN/LOGIN, MAIL, RCPT (refuses
    /// addresses starting with "abgelehnt"), DATA, QUIT.
    /// </summary>
    internal sealed class MiniSmtp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which Port reads back once Start has
        /// run.
        /// </summary>
        readonly TcpListener lauscher = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Lauf serves exactly one connection and ends on QUIT or when the client closes the
        /// stream. The fields below are written on that task, so they are complete only after it
        /// has finished.
        /// </summary>
        internal readonly Task Lauf;
        internal string Anmeldung = "", Absender, Daten;
        internal readonly List<string> Empfaenger = new List<string>();

        internal MiniSmtp()
        {
            lauscher.Start();
            Lauf = Task.Run(() => Bedienen());
        }

        internal int Port { get { return ((IPEndPoint)lauscher.LocalEndpoint).Port; } }

        void Bedienen()
        {
            // AcceptTcpClient blocks until a client connects; stopping the listener in Dispose
            // before that makes it throw, which faults Lauf.
            using (TcpClient kunde = lauscher.AcceptTcpClient())
            using (NetworkStream strom = kunde.GetStream())
            using (StreamReader r = new StreamReader(strom, Encoding.ASCII))
            using (StreamWriter w = new StreamWriter(strom, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                Func<string, string> b64 = s => Encoding.UTF8.GetString(Convert.FromBase64String(s));
                w.WriteLine("220 127.0.0.1 ESMTP");
                for (string zeile; (zeile = r.ReadLine()) != null;)
                {
                    // Commands are matched on an upper-cased copy, while arguments are cut from
                    // the original line so their case is kept.
                    string befehl = zeile.ToUpperInvariant();
                    // The single write embeds a CRLF, so the client receives two reply lines, the
                    // last announcing both AUTH methods. AUTH PLAIN expects the credentials on the
                    // same line after its 11-character prefix. The decoded form is NUL, user, NUL,
                    // password; trimming the leading NUL and replacing the other gives
                    // user:password.
                    if (befehl.StartsWith("EHLO")) w.WriteLine("250-127.0.0.1\r\n250 AUTH PLAIN LOGIN");
                    else if (befehl.StartsWith("AUTH PLAIN")) { Anmeldung = b64(zeile.Substring(11)).TrimStart('\0').Replace('\0', ':'); w.WriteLine("235 ok"); }
                    else if (befehl.StartsWith("AUTH LOGIN"))
                    {
                        // AUTH LOGIN is answered in two steps, with the first base64 reply taken
                        // as the user name and the second as the password, stored as name:password
                        // like the PLAIN branch.
                        w.WriteLine("334 VXNlcm5hbWU6");
                        string name = b64(r.ReadLine());
                        w.WriteLine("334 UGFzc3dvcmQ6");
                        Anmeldung = name + ":" + b64(r.ReadLine());
                        w.WriteLine("235 ok");
                    }
                    else if (befehl.StartsWith("MAIL FROM:")) { Absender = zeile.Substring(10).Trim(); w.WriteLine("250 ok"); }
                    else if (befehl.StartsWith("RCPT TO:"))
                    {
                        // As with MAIL FROM, the address keeps its angle brackets, so the refusal
                        // check looks case-sensitively for <abgelehnt in the original text;
                        // refused addresses are not recorded.
                        string an = zeile.Substring(8).Trim();
                        if (an.StartsWith("<abgelehnt")) w.WriteLine("550 unbekannt");
                        else { Empfaenger.Add(an); w.WriteLine("250 ok"); }
                    }
                    else if (befehl == "DATA")
                    {
                        w.WriteLine("354 weiter");
                        StringBuilder d = new StringBuilder();
                        // Lines are read until one that is a single dot and joined with LF, since
                        // ReadLine drops the CRLF; the dot line itself is not stored.
                        for (string l; (l = r.ReadLine()) != null && l != ".";) d.Append(l).Append('\n');
                        Daten = d.ToString();
                        w.WriteLine("250 angenommen");
                    }
                    else if (befehl == "QUIT") { w.WriteLine("221 tschüss"); return; }
                    else w.WriteLine(befehl == "RSET" || befehl == "NOOP" ? "250 ok" : "502 unbekannt");
                }
            }
        }

        /// <summary>
        /// Stopping the listener ends a pending accept but does not wait for Lauf to finish.
        /// </summary>
        public void Dispose() { lauscher.Stop(); }
    }
}
