/*
 * Tests three parts of PribeNex: the licence start-up gate, the AES key-file reader and the
 * rolling file log. The first test runs with the licence configuration absent. It routes messages
 * and log lines into lists through Lizenzstartoptionen, so nothing is shown on screen. The second
 * test writes a throwaway key file and compares encryption with a fixed ciphertext. The third
 * fills a log in a temporary folder and checks which files survive rotation, and both delete what
 * they created in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class LizenzUndSchluesselTests
    {
        [Fact]
        public void OhneLizenzconfigStartetNichtsAuchNichtMitGueltigerPruefung()
        {
            // The whole test depends on this precondition: if lizenzconfig.bin exists beside the
            // program, Pruefe takes another path and the assertions below no longer hold.
            Assert.False(File.Exists(OnlineLicenseManager.LizenzKonfigPfadVoll));
            List<string> meldungen = new List<string>(), zeilen = new List<string>();
            bool gefragt = false;
            Lizenzstartoptionen optionen = new Lizenzstartoptionen
            {
                // Messages go to the list instead of a modal window.
                Melden = (text, titel, symbol) => meldungen.Add(text),
                Protokoll = zeilen.Add,
                Pruefung = () =>
                {
                    // The callback would report a valid, active licence, so the assertion on
                    // gefragt shows that the missing configuration stops start-up before the check
                    // is ever asked.
                    gefragt = true;
                    return Task.FromResult(new LizenzErgebnis { IstGueltig = true, DialogModus = LizenzDialogModus.LizenzAktiv });
                }
            };

            Assert.False(Lizenzstart.Pruefe(optionen, out bool testversion));

            Assert.False(testversion);
            Assert.False(gefragt);
            Assert.False(Lizenzstart.InProbezeit);
            // Exactly one message is expected, the configured text for a missing configuration;
            // any second message would fail the equality.
            Assert.Equal(new[] { optionen.Texte.KonfigurationFehlt }, meldungen);
            Assert.Contains(zeilen, z => z.Contains("lizenzconfig.bin fehlt"));
        }

        [Fact]
        public void SchluesseldateiGibtEchtesAesUndFalscherSchluesselScheitert()
        {
            // Key bytes 0 to 31 and IV bytes 0 to 15 give a fixed input, which is what lets the
            // ciphertext be compared with a constant.
            byte[] schluessel = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            byte[] iv = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            string pfad = Path.Combine(Path.GetTempPath(), "pn-" + Guid.NewGuid().ToString("N") + ".bin");
            using (BinaryWriter w = new BinaryWriter(File.Create(pfad)))
            {
                // Each array is preceded by its length as a four-byte little-endian int, and
                // AesVerschluesselungAusDateiLesen reads this layout back.
                w.Write(schluessel.Length); w.Write(schluessel); w.Write(iv.Length); w.Write(iv);
            }
            try
            {
                AesVerschluesselung aes = AesVerschluesselung.AesVerschluesselungAusDateiLesen(pfad);
                byte[] geheim = aes.Verschluesseln("a@b.example|WelraNo|hw|aktiv");

                // AES-256-CBC with PKCS7, as computed by openssl enc -aes-256-cbc.
                Assert.Equal("B6+sa34fvh90yEJQ9M6chUl0PqvuoVBUORiCl7l58ac=", Convert.ToBase64String(geheim));
                Assert.Equal("a@b.example|WelraNo|hw|aktiv", aes.Entschluesseln(geheim));
                AesVerschluesselung falsch = new AesVerschluesselung(Enumerable.Repeat((byte)7, 32).ToArray(), iv);
                // With a key of all sevens the decryption cannot produce a valid result and must
                // throw; ThrowsAny also accepts exception types derived from
                // CryptographicException.
                Assert.ThrowsAny<CryptographicException>(() => falsch.Entschluesseln(geheim));
            }
            finally
            {
                File.Delete(pfad);
            }
        }

        [Fact]
        public void VolleProtokolldateiWirdWeitergereichtUndDieAeltesteFaelltWeg()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "pn-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The asserts below expect the 1 to act as a 1024-byte cap per file and the 3 as
                // the number of files kept, counting the current one.
                FileLog log = new FileLog(ordner, "protokoll.log", 1, 3);
                for (int i = 0; i < 100; i++)
                    log.WriteEntry("Zeile " + i + " " + new string('x', 80), FileLog.EntryType.Information);

                // Ordinal sorting puts protokoll.1.log and protokoll.2.log before protokoll.log
                // because the digits sort below the letter l.
                string[] dateien = Directory.GetFiles(ordner).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
                Assert.Equal(new[] { "protokoll.1.log", "protokoll.2.log", "protokoll.log" }, dateien);
                Assert.All(dateien, d => Assert.True(new FileInfo(Path.Combine(ordner, d)).Length <= 1024));
                // The newest entry must sit in the unnumbered file, so writing always goes to
                // protokoll.log while older content moves into the numbered files.
                Assert.Contains("[Information] Zeile 99 ", File.ReadAllText(Path.Combine(ordner, "protokoll.log")));
            }
            finally
            {
                Directory.Delete(ordner, true);
            }
        }
    }
}
