using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;
using static WelraNo.Tests.Kern.Hilfen;

namespace WelraNo.Tests.App
{
    /// <summary>J22-J23: the security report and the breach check in the running program.</summary>
    [Collection("Programmfenster")]
    public class BerichtTests : IDisposable
    {
        /// <summary>
        /// Captured once, when the class loads, so that Dispose can restore the program's real
        /// opener after a test has replaced it with geoeffnet.Add.
        /// </summary>
        private static readonly Action<string> Starter = Oberflaeche.Starter;

        public void Dispose()
        {
            // Reset after every test so that no later test keeps building handlers that point at
            // this test's server, which is disposed by then.
            DatenleckLauf.HandlerFabrik = () => null;
            Oberflaeche.Starter = Starter;
        }

        /// <summary>Sends the breach check's range requests to the server stand-in.</summary>
        internal sealed class Umleitung : DelegatingHandler
        {
            private readonly string _adresse;

            internal Umleitung(string adresse) : base(new HttpClientHandler()) { _adresse = adresse; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken abbruch)
            {
                // Only the path survives: host, port and query are dropped. For example,
                // "/range/ABCDE" becomes _adresse + "range/ABCDE", so the server address must end
                // with a slash.
                anfrage.RequestUri = new Uri(_adresse + anfrage.RequestUri.AbsolutePath.TrimStart('/'));
                return base.SendAsync(anfrage, abbruch);
            }
        }

        private static string Zeit(int tage)
        {
            // Whole seconds since DateTime.MinValue, truncated by the cast, as the 8 bytes of a
            // long in machine byte order and then base64. Zeit(-400) therefore gives a moment 400
            // days back.
            return Convert.ToBase64String(BitConverter.GetBytes((long)(DateTime.UtcNow.AddDays(tage) - DateTime.MinValue).TotalSeconds));
        }

        [Fact]
        public void J22J23BerichtZeigtJedeArtMitIhrenSchrittenUndPrueftAlleAufDatenlecks()
        {
            // Collects every address the report asks the program to open, instead of launching a
            // browser.
            var geoeffnet = new List<string>();
            using (var server = new SchnellServer())
            using (var l = new TresorLauf(fuellen: t =>
            {
                Anmeldung(t, "Schwach", "a", "abc", "https://schwach.example");
                Anmeldung(t, "Doppelt A", "a", "Kiefer-Rabe-Mond-93!", "https://a.example");
                Anmeldung(t, "Doppelt B", "b", "Kiefer-Rabe-Mond-93!", "https://b.example");
                // Backdates the entry's last change by 400 days so that it is reported as old.
                Anmeldung(t, "Alt", "a", "Ulme-Fuchs-Stern-17?", "https://alt.example").Element.Element("Times").SetElementValue("LastModificationTime", Zeit(-400));
                Anmeldung(t, "Ohne", "a", "Birke-Dachs-Sonne-55%", "http://ohne.example");
                Anmeldung(t, "Abgelaufen", "a", "Linde-Otter-Regen-21&", "https://ab.example").SetzeAblauf(DateTime.UtcNow.AddDays(-1));
                Anmeldung(t, "Bald", "a", "Eiche-Luchs-Wolke-84#", "https://bald.example").SetzeAblauf(DateTime.UtcNow.AddDays(5));
                Anmeldung(t, "Leck", "a", "qwertz", "");
            }))
            {
                DatenleckLauf.HandlerFabrik = () => new Umleitung(server.Adresse);
                Oberflaeche.Starter = geoeffnet.Add;
                l.Entsperrt();
                l.Menue("Extras", "Sicherheitsbericht …");
                var b = l.Offen<SicherheitsberichtFenster>();
                Func<string> meldung = () => l.Auf(() => b.MeldungText);
                // FindIndex gives -1 when no row has that title and kind, which the ignore step
                // below uses to see that a row is gone.
                Func<string, BefundArt, int> zeile = (titel, art) => b.Befunde.FindIndex(x => x.Eintrag.Titel == titel && x.Art == art);
                // Eight entries give eight problems before any breach request has been made.
                Assert.Equal("8 Probleme bei 8 Einträgen. Datenlecks sind noch nicht geprüft.", meldung());

                // J23 for all: with consent, against the stand-in's range route.
                l.Klick(b, "_lecks");
                Assert.Contains("Have I Been Pwned", l.Antworten("Ja"));
                // The check runs in the background, so the test waits for the message rather than
                // reading it at once.
                l.Bis(() => b.MeldungText.StartsWith("8 Passwörter geprüft"));
                Assert.Equal("8 Passwörter geprüft, 1 in Datenlecks gefunden.", meldung());
                // OrderBy on the enum sorts by its numeric values, so this expected order is
                // BefundArt's declaration order; reordering that enum changes the array.
                Assert.Equal(new[] { "Schwach", "Doppelt", "Alt", "KeinHttps", "Abgelaufen", "LaeuftBald", "Datenleck" },
                    l.Auf(() => b.Befunde.Select(x => x.Art).Distinct().OrderBy(a => a).Select(a => a.ToString()).ToArray()));

                // Later, and back to the front.
                l.Auf(() => b.Waehle(zeile("Alt", BefundArt.Alt)));
                // Postponing moves the row to the end of the list and stores it in the settings
                // under a key that ends in "|Alt".
                l.Klick(b, "_spaeterKnopf");
                l.Bis(() => b.Befunde.Last().Eintrag.Titel == "Alt");
                Assert.EndsWith("|Alt", Assert.Single(Einstellungen.Laden().BerichtSpaeter));
                // Items[8] is the ninth and last row: the eight findings plus the one breach hit.
                Assert.Equal("Alt (später)", l.Auf(() => SchnellFenster.Privat<Eintragsliste>(b, "_liste").Items[8].SubItems[1].Text));

                // https, after the question; the entry is saved.
                l.Auf(() => b.Waehle(zeile("Ohne", BefundArt.KeinHttps)));
                l.Klick(b, "_https");
                // The confirmation shows the new address, which is the old one with http replaced
                // by https.
                Assert.Contains("Neu: https://ohne.example", l.Antworten("Ja"));
                l.Bis(() => b.MeldungText.StartsWith("„Ohne“ nutzt jetzt https."));

                // The change page, through the program's opener.
                l.Auf(() => b.Waehle(zeile("Schwach", BefundArt.Schwach)));
                l.Klick(b, "_webseite");
                l.Bis(() => geoeffnet.Count == 1);
                // The change page is the site's origin plus the well-known path
                // /.well-known/change-password.
                Assert.Equal("https://schwach.example/.well-known/change-password", geoeffnet[0]);

                // Go to the entry: it opens with the strip.
                l.Auf(() => b.Waehle(zeile("Abgelaufen", BefundArt.Abgelaufen)));
                l.Klick(b, "_zumEintrag");
                l.Offen<EintragDialog>(d => { Assert.StartsWith("Problem: Abgelaufen am", d.StreifenText); d.Close(); });

                // Ignore: the entry leaves the report.
                l.Auf(() => b.Waehle(zeile("Bald", BefundArt.LaeuftBald)));
                l.Klick(b, "_ignorieren");
                // Ignoring takes the entry's row out of the report; the vault check at the end
                // shows the flag was saved.
                l.Bis(() => zeile("Bald", BefundArt.LaeuftBald) < 0);

                // Into the bin, after the question.
                l.Auf(() => b.Waehle(zeile("Doppelt B", BefundArt.Doppelt)));
                l.Klick(b, "_papierkorb");
                Assert.StartsWith("„Doppelt B“ löschen?", l.Antworten("Ja"));
                l.Bis(() => b.MeldungText.StartsWith("„Doppelt B“ liegt im Papierkorb."));

                // Step through: skip the first, end at the second.
                l.Klick(b, "_nacheinander");
                var erster = l.Offen<EintragDialog>(d => TresorLauf.Knopf(d, "Überspringen").PerformClick());
                // The second filter waits for a new dialog, so the test does not catch the first
                // one while it is still closing.
                l.Offen<EintragDialog>(d => TresorLauf.Knopf(d, "Beenden").PerformClick(), d => d != erster);
                // Skipping one entry and ending at the next completes nothing, so the count of
                // completed entries is 0.
                l.Bis(() => b.MeldungText.StartsWith("Abarbeiten beendet: 0 von 4 erledigt."));
                l.Schliessen(b);
                // Reopens the vault as saved on disk, so these checks see what was written, not
                // what is held in memory.
                using (Tresor t = l.Gespeichert())
                {
                    Assert.Equal("https://ohne.example", t.Eintraege().Single(e => e.Titel == "Ohne").Webseite);
                    Assert.True(t.Eintraege().Single(e => e.Titel == "Bald").BerichtIgnorieren);
                    Assert.Contains(t.PapierkorbEintraege(), e => e.Titel == "Doppelt B");
                }
            }
        }
    
        [Fact]
        public void J23EinEintragMitZustimmungOderPerEinstellungErlaubt()
        {
            using (var server = new SchnellServer())
            using (var l = new TresorLauf(fuellen: t =>
            {
                Anmeldung(t, "Leck", "a", "hallo123", "https://leck.example");
                Anmeldung(t, "Sicher", "a", "Kiefer-Rabe-Mond-93!", "https://sicher.example");
            }))
            {
                DatenleckLauf.HandlerFabrik = () => new Umleitung(server.Adresse);
                l.Entsperrt();
                l.Waehle("Leck");
                l.Menue("Bearbeiten", "Auf Datenlecks prüfen");
                Assert.Equal(DatenleckLauf.ZustimmungText, l.Antworten("Ja"));
                l.Bis(() => l.Status.StartsWith("Achtung"));
                Assert.Equal("Achtung: Das Passwort von „Leck“ steht in bekannten Datenlecks (54,321 Mal). Bitte ändern.", l.Status);

                // Allowed in the options: no question.
                Oberflaeche.Einstellungen.DatenleckPruefungErlauben = true;
                l.Waehle("Sicher");
                l.Menue("Bearbeiten", "Auf Datenlecks prüfen");
                l.Bis(() => l.Status.StartsWith("Das Passwort von „Sicher“"));
                Assert.EndsWith("ist in bekannten Datenlecks nicht gefunden worden.", l.Status);
            }
        }

        [Fact]
        public void J23OhneZustimmungGehtNichtsHinausUndOhneServerKommtDieMeldung()
        {
            // Counts handler creations, which stand for attempts to reach the network.
            int anfragen = 0;
            using (var l = new TresorLauf(fuellen: t => Anmeldung(t, "Leck", "a", "hallo123", "https://leck.example")))
            {
                // Nothing listens on this port.
                string tot = SchnellServer.FreieAdresse();
                DatenleckLauf.HandlerFabrik = () => { anfragen++; return new Umleitung(tot); };
                l.Entsperrt();
                l.Waehle("Leck");
                l.Menue("Bearbeiten", "Auf Datenlecks prüfen");
                l.Antworten("Nein");
                l.Menue("Extras", "Sicherheitsbericht …");
                var b = l.Offen<SicherheitsberichtFenster>();
                l.Klick(b, "_lecks");
                l.Antworten("Nein");
                // Two refusals, one from the menu and one from the report, built no handler at
                // all.
                Assert.Equal(0, anfragen);
                l.Klick(b, "_lecks");
                l.Antworten("Ja");
                l.Bis(() => b.MeldungText == "Die Prüfung ist fehlgeschlagen: Have I Been Pwned war nicht erreichbar.");
                // The whole report check built exactly one handler, and its failure produced the
                // "not reachable" message.
                Assert.Equal(1, anfragen);
                l.Schliessen(b);
            }
        }
    }
}
