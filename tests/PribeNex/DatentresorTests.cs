/*
 * Checks Datentresor's encrypt and decrypt round trip with a fixed 32-byte key, both with and
 * without a password. It also checks how each failure surfaces. A wrong or missing password, a
 * foreign key, altered bytes and data that is no vault at all each end in their own exception. The
 * last test checks the argument rules of PaketDatei's two factories.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PribeNex;
using Xunit;

namespace WelraNo.Tests.PribeNex
{
    public class DatentresorTests
    {
        /// <summary>
        /// The key holds the bytes 1 to 32 and is shared by every test in the class.
        /// </summary>
        static readonly byte[] Schluessel = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        static readonly byte[] Klar = Encoding.UTF8.GetBytes("Kontonummer 1234 – geheim");

        [Fact]
        public void MitKennwortHinUndZurueckUndJederAufrufMitNeuemSalz()
        {
            byte[] tresor = Datentresor.Verschluesseln(Klar, Schluessel, "Kennwort 1");
            Assert.True(Datentresor.IstTresor(tresor) && Datentresor.BrauchtKennwort(tresor) && Datentresor.GehoertZu(tresor, Schluessel));
            Assert.Equal(Klar, Datentresor.Entschluesseln(tresor, Schluessel, "Kennwort 1"));
            // Encrypting the same text with the same key and password twice gives different bytes;
            // the test name puts this down to a new salt per call.
            Assert.NotEqual(tresor, Datentresor.Verschluesseln(Klar, Schluessel, "Kennwort 1"));
            Assert.Throws<FalschesKennwortException>(() => Datentresor.Entschluesseln(tresor, Schluessel, "Kennwort 2"));
            Assert.Throws<FalschesKennwortException>(() => Datentresor.Entschluesseln(tresor, Schluessel, null));
            // With a password, changed data reads as a wrong password.
            tresor[50] ^= 1;
            Assert.Throws<FalschesKennwortException>(() => Datentresor.Entschluesseln(tresor, Schluessel, "Kennwort 1"));
        }

        [Fact]
        public void FremderSchluesselBeschaedigteUndFremdeDaten()
        {
            byte[] tresor = Datentresor.Verschluesseln(Klar, Schluessel, null);
            Assert.False(Datentresor.BrauchtKennwort(tresor));
            // A vault made without a password ignores whatever password Entschluesseln is given.
            Assert.Equal(Klar, Datentresor.Entschluesseln(tresor, Schluessel, "egal"));
            byte[] fremd = new byte[32];
            Assert.False(Datentresor.GehoertZu(tresor, fremd));
            // A key that GehoertZu rejects makes Entschluesseln throw FremderSchluesselException
            // rather than a damage error.
            Assert.Throws<FremderSchluesselException>(() => Datentresor.Entschluesseln(tresor, fremd, null));
            // Without a password, a flipped last byte is reported as damaged data with
            // "beschädigt" in the message, unlike the password case where it reads as a wrong
            // password.
            tresor[tresor.Length - 1] ^= 1;
            Exception beschaedigt = Assert.Throws<CryptographicException>(() => Datentresor.Entschluesseln(tresor, Schluessel, null));
            Assert.Contains("beschädigt", beschaedigt.Message);
            // A 76-byte prefix of a real vault is not recognised as one.
            Assert.False(Datentresor.IstTresor(tresor.Take(76).ToArray()));
            // Plain text passed in as a vault also ends in CryptographicException.
            Assert.Throws<CryptographicException>(() => Datentresor.Entschluesseln(Klar, Schluessel, null));
        }

        [Fact]
        public void PaketDateiNimmtDatenOderEineQuelle()
        {
            // Only the descriptions of package files are in the library; nothing packs or reads a package.
            Assert.Empty(PaketDatei.AusDaten("leer.txt", new byte[0]).Daten);
            // A package file made from a path carries no data.
            Assert.Null(PaketDatei.AusDatei("a.txt", "/tmp/a.txt").Daten);
            Assert.Throws<ArgumentNullException>(() => PaketDatei.AusDaten("a.txt", null));
            // A blank path is refused just as null data is.
            Assert.Throws<ArgumentException>(() => PaketDatei.AusDatei("a.txt", " "));
        }
    }
}
