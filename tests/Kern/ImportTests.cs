/*
 * Tests reading CSV exports into a vault: detecting the format, splitting a Norton file into
 * sections by item type, exporting and re-importing, and rejecting unknown files. Every test
 * writes its CSV to export.csv in a temporary folder, reads it with CsvDatei, prepares a preview,
 * and then takes that preview into a vault. The same path therefore runs from file to entries each
 * time.
 */
using System.IO;
using System.Linq;
using System.Text;
using WelraNo.Import;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class ImportTests
    {
        private static ImportVorschau Lesen(Ordner o, string text)
        {
            return CsvImport.Vorbereiten(CsvDatei.Lesen(Schreiben(o, text)));
        }

        /// <summary>
        /// Each row holds the same login in another export's header layout; the password is quoted
        /// because it contains a comma and a doubled quote mark, which read back as pw,"1, and the
        /// Chrome note spans two lines inside quotes.
        /// </summary>
        [Theory]
        [InlineData(ImportFormat.ChromeEdge, "name,url,username,password,note\r\nshop.example,https://shop.example/login,anna,\"pw,\"\"1\",\"Zeile 1\nZeile 2\"\r\n")]
        [InlineData(ImportFormat.Firefox, "\"url\",\"username\",\"password\",\"httpRealm\",\"formActionOrigin\",\"guid\",\"timeCreated\",\"timeLastUsed\",\"timePasswordChanged\"\n\"https://shop.example\",\"anna\",\"pw,\"\"1\",,\"\",\"{1}\",\"1600000000000\",\"1600000000000\",\"1600000000000\"\n")]
        [InlineData(ImportFormat.Bitwarden, "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\nEinkauf,1,login,shop.example,,Kundennummer: 42,0,https://shop.example,anna,\"pw,\"\"1\",\n")]
        [InlineData(ImportFormat.KeePass, "\"Group\",\"Title\",\"Username\",\"Password\",\"URL\",\"Notes\",\"TOTP\",\"Icon\",\"Last Modified\",\"Created\"\n\"Root/Einkauf\",\"shop.example\",\"anna\",\"pw,\"\"1\",\"https://shop.example\",\"\",\"\",\"0\",\"2020-09-13T12:26:40Z\",\"2020-09-13T12:26:40Z\"\n")]
        public void CsvFormateWerdenErkanntUndUebernommen(ImportFormat format, string csv)
        {
            using (var o = new Ordner())
            using (var t = Tresor.Neu("t", Hilfen.Kdf()))
            {
                var vorschau = Lesen(o, csv);
                // The format comes from the header row, and the file yields exactly one section.
                Assert.Equal(format, vorschau.Abschnitte.Single().Format);
                var erg = NortonImport.Uebernehmen(t, vorschau);
                Assert.Equal(1, erg.Uebernommen);
                var e = t.Eintraege().Single();
                Assert.Equal("shop.example", e.Titel);
                Assert.Equal("anna", e.Benutzer);
                Assert.Equal("pw,\"1", Hilfen.Passwort(e));
                // The same file again finds everything present.
                Assert.Equal(1, NortonImport.Uebernehmen(t, Lesen(o, csv)).Doppelt);
                // Bitwarden's fields column, holding Kundennummer: 42, becomes a custom field
                // named Kundennummer.
                if (format == ImportFormat.Bitwarden) Assert.Equal("42", e.LiesFeld("Kundennummer"));
                if (format == ImportFormat.Bitwarden || format == ImportFormat.KeePass)
                    Assert.Equal("Einkauf", e.Element.Parent.Element("Name").Value);
                // Loeschen removes the export file from disk.
                CsvDatei.Loeschen(o.Datei("export.csv"));
                Assert.False(File.Exists(o.Datei("export.csv")));
            }
        }

        [Fact]
        public void NortonAbschnitteJeArt()
        {
            using (var o = new Ordner())
            using (var t = Tresor.Neu("t", Hilfen.Kdf()))
            {
                // As the Norton dialog does it: the whole file, leading rows included.
                var vorschau = NortonImport.Vorbereiten(CsvDatei.Lesen(Schreiben(o,
                    "Norton Password Manager\r\n" +
                    "Element-Typ;Name;URL;Benutzername;Passwort;Notizen\r\n" +
                    "Anmeldung;Shop;https://shop.example;anna;pw1;\r\n" +
                    "Adresse;Zuhause;;;;Hauptstraße 1\r\n" +
                    "Anmeldung;;;;;\r\n" +
                    "\r\n" +
                    "Element-Typ;Name;Karteninhaber;Kartennummer;Ablaufmonat;Ablaufjahr;Prüfnummer\r\n" +
                    "Zahlungskarte;Visa;Anna A;4111111111111111;8;2029;123\r\n")));
                // Rows are grouped by their Element-Typ into logins, addresses (no entry kind,
                // hence null) and payment cards, even though the file has only two header rows.
                Assert.Equal(new EintragsArt?[] { EintragsArt.Anmeldung, null, EintragsArt.Zahlungskarte },
                    vorschau.Abschnitte.Select(a => a.Art));
                var karte = vorschau.Abschnitte[2];
                // Column 3 of the card section is the card number, so the preview shows it hidden.
                Assert.Equal("verborgen", karte.Beispiel(3));
                Assert.Contains(ImportZiel.AblaufJahr, NortonImport.MoeglicheZiele(karte));
                Assert.DoesNotContain(ImportZiel.Passwort, NortonImport.MoeglicheZiele(karte));

                var erg = NortonImport.Uebernehmen(t, vorschau);
                // Two entries are taken (Shop and the card); the all-empty login row counts as
                // empty, and the address row is skipped because it has no kind.
                Assert.Equal(new[] { 2, 0, 1, 1 }, new[] { erg.Uebernommen, erg.Doppelt, erg.Leer, erg.Uebersprungen });
                var k = t.Eintraege().Single(e => e.Art == EintragsArt.Zahlungskarte);
                // Expiry month 8 and year 2029 become 08/29.
                Assert.Equal("08/29", k.LiesFeld("Gültig bis"));
                Assert.True(k.IstGeschuetzt("Kartennummer"));
            }
        }

        [Fact]
        public void ExportLiestSichWiederEin()
        {
            using (var o = new Ordner())
            using (var t = Tresor.Neu("Meine", Hilfen.Kdf()))
            using (var ziel = Tresor.Neu("Ziel", Hilfen.Kdf()))
            {
                var e = Hilfen.Anmeldung(t, "Bank \"A\"", "anna", "pw;1,2", "https://bank.example");
                e.SetzeFeld("Notes", "zwei\nZeilen");
                // Deleted entries stay out of the export, which is checked below through the
                // absent title Weg.
                t.Loeschen(Hilfen.Anmeldung(t, "Weg", "x", "y", "https://weg.example"));

                var csv = CsvExport.Erzeugen(t);
                Assert.StartsWith("\"Group\",\"Title\",\"Username\",\"Password\",\"URL\",\"Notes\",\"TOTP\",\"Icon\",\"Last Modified\",\"Created\"", csv);
                Assert.DoesNotContain("Weg", csv);
                // Quotes in the title, ; and , in the password, and a newline in the notes all
                // survive the round trip.
                NortonImport.Uebernehmen(ziel, Lesen(o, csv));
                var kopie = ziel.Eintraege().Single();
                Assert.Equal("Bank \"A\"", kopie.Titel);
                Assert.Equal("pw;1,2", Hilfen.Passwort(kopie));
                Assert.Equal("zwei\nZeilen", kopie.Notizen);
            }
        }

        [Fact]
        public void UnbekannteDateiWirdAbgelehnt()
        {
            using (var o = new Ordner())
            {
                // An unknown header, an unclosed quote, and a Norton file without an Element-Typ
                // column all throw FormatException.
                Assert.Throws<System.FormatException>(() => Lesen(o, "a,b,c\n1,2,3\n"));
                Assert.Throws<System.FormatException>(() => Lesen(o, "name,url,username,password\n\"offen,1,2,3\n"));
                Assert.Throws<System.FormatException>(() => NortonImport.Vorbereiten(CsvDatei.Lesen(Schreiben(o, "Name;Passwort\nx;y\n"))));
            }
        }

        private static string Schreiben(Ordner o, string text)
        {
            var pfad = o.Datei("export.csv");
            // Written with a UTF-8 byte order mark; each call overwrites the same file.
            File.WriteAllText(pfad, text, new UTF8Encoding(true));
            return pfad;
        }
    }
}
