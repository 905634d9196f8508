/*
 * Covers parts whose real work needs Windows, SQL Server or ECDsa by testing what runs anywhere.
 * That means the argument checks of Datenbanksperre, the pre-checks and error texts of Papierkorb,
 * and the path-length report of Pfadpruefung. It also covers the licence code, licence file and
 * request code of PortabelLizenz. A Kern.Ordner gives each test its own folder, which Dispose
 * removes. The licence test uses a new product name on every run, so it never meets an existing
 * licence file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    /// <summary>
    /// The parts that need Windows, SQL Server or ECDsa, tested as far as they run here: argument
    /// checks, texts, and the portable licence code up to its signature (which fails closed).
    /// </summary>
    public class WindowsTeileTests : IDisposable
    {
        /// <summary>
        /// A folder for each test. Datei only builds paths inside it and does not create the files,
        /// as the missing fehlt.txt shows.
        /// </summary>
        readonly Kern.Ordner ordner = new Kern.Ordner();

        public void Dispose() { ordner.Dispose(); }

        [Fact]
        public void DatenbanksperrePrueftIhreAngabenUndGibtDenVerbindungsfehlerWeiter()
        {
            // A blank connection string, an empty name, a 256-character name and a text that is
            // not a connection string must all throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Datenbanksperre.Versuche(" ", "Abgleich", TimeSpan.Zero));
            Assert.Throws<ArgumentException>(() => Datenbanksperre.Versuche("Server=127.0.0.1", "", TimeSpan.Zero));
            Assert.Throws<ArgumentException>(() => Datenbanksperre.Versuche("Server=127.0.0.1", new string('x', 256), TimeSpan.Zero));
            Assert.Throws<ArgumentException>(() => Datenbanksperre.Versuche("Unsinn", "Abgleich", TimeSpan.Zero));
            // A port that was just free has no server behind it, so the connection fails. Its
            // SqlException must reach the caller unwrapped; if nothing is thrown, fehler is null
            // and the assertion fails.
            TcpListener frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Exception fehler = Record.Exception(() => Datenbanksperre.Versuche("Server=127.0.0.1," + port + ";Connect Timeout=2;User ID=a;Password=b", "Abgleich", TimeSpan.FromSeconds(1)));
            Assert.Equal("SqlException", fehler?.GetType().Name);
        }

        [Fact]
        public void PapierkorbPrueftJedeDateiVorherUndVerschiebtSonstNichts()
        {
            string fehlt = ordner.Datei("fehlt.txt"), da = ordner.Datei("da.txt");
            File.WriteAllText(da, "x");
            Assert.False(Papierkorb.Moeglich(fehlt, out string grund));
            Assert.Equal("Die Datei gibt es nicht mehr.", grund);
            Assert.False(Papierkorb.Moeglich(ordner.Pfad, out grund));
            Assert.Throws<ArgumentNullException>(() => Papierkorb.Verschieben((IEnumerable<string>)null));
            // Blank entries are skipped without error.
            Papierkorb.Verschieben(new[] { "", " " });
            // The missing file stops the whole batch before anything is moved (the move itself needs Windows).
            IOException abgewiesen = Assert.Throws<IOException>(() => Papierkorb.Verschieben(new[] { fehlt, da, fehlt.ToUpperInvariant() }));
            Assert.Equal("„fehlt.txt“ kommt nicht in den Papierkorb: Die Datei gibt es nicht mehr.", abgewiesen.Message);
            Assert.True(File.Exists(da));
            // Error codes appear in hex with a 0x prefix. For example 1234 is shown as 0x4D2, and
            // a code without its own text gets a generic one.
            Assert.Equal("Die Datei ist gerade in einem anderen Programm geöffnet (0x20).", Papierkorb.Fehlertext(0x20));
            Assert.Equal("Unbekannter Fehler (0x4D2).", Papierkorb.Fehlertext(1234));
        }

        [Fact]
        public void PfadpruefungMisstDenVollenPfad()
        {
            // The full path is measured, so the folder prefix plus the 250-character name goes
            // over the limit.
            string lang = ordner.Datei(new string('a', 250));
            Assert.True(Pfadpruefung.ZuLang(lang));
            Assert.False(Pfadpruefung.ZuLang(ordner.Datei("kurz.txt")));
            Assert.False(Pfadpruefung.ZuLang(""));
            string text = Pfadpruefung.ZuLangText(lang);
            Assert.Contains("hätte " + Path.GetFullPath(lang).Length + " Zeichen", text);
            // The long path is shown as its first 44 and last 44 characters joined by an ellipsis,
            // inside German quotes.
            Assert.Contains(lang.Substring(0, 44) + "…" + new string('a', 44) + "“", text);
            Assert.Null(Pfadpruefung.Laufwerkswurzel(" "));
            Assert.Null(Pfadpruefung.EchterPfad(null));
        }

        /// <summary>
        /// URL-safe Base64 without padding, used here to build both parts of the test codes.
        /// </summary>
        static string Base64Url(byte[] daten) { return Convert.ToBase64String(daten).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact]
        public void PortabelLizenzcodeOhneGueltigeSignaturIstBeschaedigt()
        {
            string produkt = "PribeNexTest" + Guid.NewGuid().ToString("N");
            // A new product name has no licence file, so the status is Fehlt and no data is
            // returned.
            Assert.Equal(PortabelStatus.Fehlt, PortabelLizenz.Pruefe(produkt, out PortabelLizenzDaten daten));
            // A well-formed payload naming this product and PortabelLizenz.Kennung, so only the
            // signature decides the outcome.
            string nutzdaten = Base64Url(Encoding.UTF8.GetBytes("{\"v\":1,\"p\":\"" + produkt + "\",\"k\":\"" + PortabelLizenz.Kennung
                + "\",\"d\":\"" + Convert.ToBase64String(new byte[32]) + "\"}"));
            string signatur = Base64Url(new byte[64]);
            // Everything up to the signature is read; an unproven code (here ECDsa is missing as well) never counts.
            foreach (string code in new[] { "", "." + signatur, nutzdaten, nutzdaten + ".", nutzdaten + "." + Base64Url(new byte[63]), nutzdaten + ".a", nutzdaten + "." + signatur })
            {
                Assert.Equal(PortabelStatus.Beschaedigt, PortabelLizenz.PruefeCode(code, produkt, out daten));
                Assert.Null(daten);
            }
            string pfad = PortabelLizenz.Dateipfad(produkt);
            Assert.Equal(Path.Combine(PortabelLizenz.Programmordner, produkt + ".lizenz"), pfad);
            try
            {
                // A second save keeps the previous code as .alt. The whitespace inside the second
                // code must be removed before it is written, as the file contents below show.
                PortabelLizenz.Speichere(produkt, "alt");
                PortabelLizenz.Speichere(produkt, nutzdaten + " \r\n." + signatur);
                Assert.Equal(PortabelStatus.Beschaedigt, PortabelLizenz.Pruefe(produkt, out daten));
                Assert.Equal(nutzdaten + "." + signatur, File.ReadAllText(pfad));
                Assert.Equal("alt", File.ReadAllText(pfad + ".alt"));
            }
            finally { PortabelLizenz.Entferne(produkt); }
            // Entferne removes both the licence file and its .alt copy.
            Assert.False(File.Exists(pfad) || File.Exists(pfad + ".alt"));
        }

        [Fact]
        public void AnfragecodeTraegtDieKennungUndEinPruefbyteInViererGruppen()
        {
            const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            // The request code is Crockford Base32 in hyphen-separated groups of four. The pattern
            // leaves out I, L, O and U, and the last group may be shorter.
            string code = PortabelLizenz.Anfragecode();
            Assert.Matches("^([0-9A-HJKMNP-TV-Z]{4}-)*[0-9A-HJKMNP-TV-Z]{1,4}$", code);
            // Each character becomes its five-bit index, and bits after the last full byte are
            // dropped. For example, 12 characters give 60 bits, which is 7 bytes.
            string bits = string.Concat(code.Replace("-", "").Select(z => Convert.ToString(Crockford.IndexOf(z), 2).PadLeft(5, '0')));
            byte[] bytes = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(8 * i, 8), 2)).ToArray();
            byte[] kennung = Encoding.UTF8.GetBytes(PortabelLizenz.Kennung);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(kennung.Concat(new[] { sha.ComputeHash(kennung)[0] }), bytes);
        }
    }
}
