/*
 * Tests merging two loaded copies of one vault, and the rules of the sign-in history store. The
 * merge test writes a base vault once and reads it twice, changes each copy differently, then
 * merges the remote copy into the local one. The history test drives an in-memory store through a
 * fixed clock, so the age limits and the ordering can be checked exactly.
 */
using System;
using System.Linq;
using WelraNo.Abgleich;
using WelraNo.Kdbx;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class AbgleichTests
    {
        /// <summary>A KDBX 4 time: seconds since 0001-01-01 as 8 bytes, Base64.</summary>
        private static string Zeit(DateTime utc)
        {
            // Ticks are 100 ns each, so dividing by TicksPerSecond gives whole seconds;
            // BitConverter lays these out in the machine's byte order before they are
            // Base64-encoded.
            return Convert.ToBase64String(BitConverter.GetBytes(utc.Ticks / TimeSpan.TicksPerSecond));
        }

        [Fact]
        public void ZweiFassungenWerdenZusammengefuehrt()
        {
            var schluessel = Hilfen.Schluessel("pw");
            byte[] datei;
            using (var basis = Tresor.Neu("t", Hilfen.Kdf()))
            {
                Hilfen.Anmeldung(basis, "Geaendert", "a", "alt", "https://a.example");
                Hilfen.Anmeldung(basis, "Geloescht", "b", "b", "https://b.example");
                datei = KdbxDatei.Schreiben(basis, schluessel);
            }
            using (var lokal = KdbxDatei.Lesen(datei, schluessel))
            using (var fern = KdbxDatei.Lesen(datei, schluessel))
            {
                var e = fern.Eintraege().Single(x => x.Titel == "Geaendert");
                // Started before the password changes; after the merge, the entry's history holds
                // exactly the old password.
                e.AenderungBeginnen();
                using (var neu = Hilfen.Text("neu")) e.SetzeGeschuetzt("Password", neu);
                // Moving the modification time an hour ahead makes the remote version the newer
                // one, so the merge takes its password.
                e.Element.Element("Times").Element("LastModificationTime").Value = Zeit(DateTime.UtcNow.AddHours(1));
                Hilfen.Anmeldung(fern, "Nur fern", "c", "c", "https://c.example");
                var weg = lokal.Eintraege().Single(x => x.Titel == "Geloescht");
                // Deleting and then removing for good leaves no local trace, and the assertions
                // below show that the merge does not bring the remote copy back.
                lokal.Loeschen(weg);
                lokal.EndgueltigLoeschen(weg);

                // One entry comes new from the remote side (Nur fern) and one is updated
                // (Geaendert); the deleted entry counts as neither.
                var erg = Zusammenfuehrung.Zusammenfuehren(lokal, fern);
                Assert.Equal(1, erg.Neu);
                Assert.Equal(1, erg.Aktualisiert);
                Assert.Equal(new[] { "Geaendert", "Nur fern" }, lokal.Eintraege().Select(x => x.Titel).OrderBy(x => x));
                var zusammen = lokal.Eintraege().Single(x => x.Titel == "Geaendert");
                Assert.Equal("neu", Hilfen.Passwort(zusammen));
                Assert.Equal("alt", Hilfen.Passwort(zusammen.Verlauf.Single()));
                // The merged vault saves and reads back.
                Assert.Equal(2, KdbxDatei.Lesen(KdbxDatei.Schreiben(lokal, schluessel), schluessel).Eintraege().Count());
            }
        }

        private sealed class Speicher : VerlaufAblageBasis
        {
            private byte[] _daten;
            internal Speicher(Func<DateTime> uhr) : base(uhr) { }
            /// <summary>
            /// Returns null before the first write; each read hands out a copy, so a caller's
            /// changes never reach the stored array.
            /// </summary>
            protected override byte[] RohLesen() { return _daten == null ? null : (byte[])_daten.Clone(); }
            protected override void RohSchreiben(byte[] daten) { _daten = daten; }
        }

        [Fact]
        public void AnmeldeverlaufRegeln()
        {
            // A fixed clock makes every age exact, so the Code sign-in at -91 days is past 90 and
            // never listed.
            var jetzt = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            var ablage = new Speicher(() => jetzt);
            var alt = Anmeldeverlauf.AmGeraet(AnmeldeArt.Hello, true, null, "PC", jetzt.AddDays(-10));
            var fehler = Anmeldeverlauf.AmGeraet(AnmeldeArt.Hauptpasswort, false, "falsch", "PC", jetzt.AddMinutes(-1));
            ablage.Hinzufuegen(fehler);
            ablage.Hinzufuegen(alt);
            ablage.Hinzufuegen(Anmeldeverlauf.AmGeraet(AnmeldeArt.Code, true, null, "PC", jetzt.AddDays(-91)));

            // Older than 90 days is dropped at once; newest first for the list, oldest first for upload.
            Assert.Equal(new[] { fehler.Kennung, alt.Kennung }, ablage.Alle().Select(x => x.Kennung));
            Assert.Equal(new[] { alt.Kennung, fehler.Kennung }, ablage.Ausstehend().Select(x => x.Kennung));
            Assert.Equal("falsch", ablage.Alle()[0].Grund);
            ablage.AlsHochgeladenMarkieren(new[] { alt.Kennung });
            Assert.Equal(new[] { fehler.Kennung }, ablage.Ausstehend().Select(x => x.Kennung));

            // Trimming as of 85 days later makes alt 95 days old, so it goes; fehler, one minute
            // before jetzt, is just under 85 days old and stays.
            ablage.Kuerzen(jetzt.AddDays(85));
            Assert.Equal(new[] { fehler.Kennung }, ablage.Alle().Select(x => x.Kennung));
            // Past the cap the oldest go (the store passes LokalHoechstens as the cap).
            var zeiten = new[] { jetzt.AddDays(-1), jetzt.AddDays(-3), jetzt.AddDays(-2) };
            // With a cap of 2 the oldest time (-3 days) goes, and the rest come back oldest first:
            // -2 days, then -1 day.
            Assert.Equal(new[] { zeiten[2], zeiten[0] }, Anmeldeverlauf.Kuerzen(zeiten, z => z, jetzt, 2));
        }
    }
}
