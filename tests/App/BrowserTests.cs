/*
 * Sends JSON requests of every kind to the main window's named-pipe channel and checks both the
 * answers and what they leave in the vault file. All tests share one BrowserFenster fixture, and
 * with it one program, one vault, its lock state, its brake counters and its clock offset Versatz.
 * Each test therefore first locks or unlocks the program as it needs. Several tests also push
 * Versatz forward so that limits reached by an earlier test have run out. F sends a request from
 * the fixture's own extension origin; a second argument to Frage sends it from another origin.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using WelraNo.App;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>J43: each group of request kinds against the main window's channel, and its checks.</summary>
    [Collection("Programmfenster")]
    public class BrowserTests : IClassFixture<BrowserFenster>
    {
        private readonly BrowserFenster _p;

        public BrowserTests(BrowserFenster p) { _p = p; }

        private JObject F(string json) { return _p.Frage(json); }

        [Fact]
        public void ZustandUndOeffnen()
        {
            // The fixture is shared, so the lock state left by another test must be reset first.
            _p.Sperren();
            JObject zustand = F("{'art':'zustand'}");
            Assert.True((bool)zustand["ok"]);
            Assert.False((bool)zustand["entsperrt"]);
            // The master password is listed first among the ways of unlocking.
            Assert.Equal("hauptpasswort", (string)zustand["wege"][0]);

            // Visible is read through Invoke on the window's own thread; the window starts hidden,
            // and "oeffnen" shows it.
            Assert.False((bool)_p.Fenster.Invoke(new Func<bool>(() => _p.Fenster.Visible)));
            Assert.True((bool)F("{'art':'oeffnen'}")["ok"]);
            Assert.True((bool)_p.Fenster.Invoke(new Func<bool>(() => _p.Fenster.Visible)));
        }

        /// <summary>J42: the bridge process, called as a browser calls it, relays one frame to the channel and back.</summary>
        [Fact]
        public void BrueckeLeitetWeiter()
        {
            // Runs the bridge in-process with the origin a browser would pass on its command line
            // and one framed request. It expects exit code 0, then reads one answer frame, bounded
            // by AntwortHoechstLaenge, from the captured output.
            JObject Bruecke(string herkunft, string json)
            {
                var aus = new MemoryStream();
                Assert.Equal(0, WelraNo.Tests.Bruecke.RegistrierungTests.Starten(AppDomain.CurrentDomain.BaseDirectory,
                    Environment.GetEnvironmentVariable("HOME"), herkunft, WelraNo.Tests.Bruecke.RelaisTests.Rahmen(json), aus));
                aus.Position = 0;
                return JObject.Parse(Encoding.UTF8.GetString(Nachrichtenrahmen.Lesen(aus, Nachrichtenrahmen.AntwortHoechstLaenge)));
            }

            _p.Sperren();
            // The origin from the command line is stamped over a forged one in the body.
            Assert.Equal(F("{'art':'zustand'}").ToString(), Bruecke(BrowserFenster.Erweiterung, "{\"art\":\"zustand\",\"herkunft\":\"x\"}").ToString());
            // From a foreign command-line origin, the body's claim to be the real extension does
            // not help: the request is refused with "herkunft".
            Assert.Equal("herkunft", (string)Bruecke("chrome-extension://fremd/", "{\"art\":\"zustand\",\"herkunft\":\"" + BrowserFenster.Erweiterung + "\"}")["fehler"]);
        }

        [Fact]
        public void EntsperrenMitHauptpasswortUndSperren()
        {
            _p.Sperren();
            Assert.Equal("falsch", (string)F("{'art':'entsperren','weg':'hauptpasswort','passwort':'falsch'}")["fehler"]);
            _p.Entsperren();
            Assert.True((bool)F("{'art':'zustand'}")["entsperrt"]);
            _p.Sperren();
            // An unknown way gives "unbekannt", while a known but not allowed way gives
            // "weg_nicht_erlaubt", as the Hello test shows.
            Assert.Equal("unbekannt", (string)F("{'art':'entsperren','weg':'fingerabdruck'}")["fehler"]);
        }

        [Fact]
        public void SuchenFuellenListeEintragZeigen()
        {
            _p.Entsperren();
            // Moves the program's clock two minutes on, so passwords released by earlier tests no
            // longer count against the limit of 20 a minute.
            _p.Versatz += TimeSpan.FromMinutes(2);
            // A page on a subdomain, login.bank.example, finds the entry stored for bank.example.
            JArray treffer = (JArray)F("{'art':'suchen','seite':'https://login.bank.example/start'}")["treffer"];
            Assert.Equal(_p.Kennung, (string)treffer.Single()["kennung"]);

            JObject fuellen = F("{'art':'fuellen','kennung':'" + _p.Kennung + "','seite':'https://login.bank.example/start'}");
            Assert.Equal("anna", (string)fuellen["benutzer"]);
            Assert.Equal("geheim!", (string)fuellen["passwort"]);
            // Another site's page gets nothing.
            Assert.Equal("kein_treffer", (string)F("{'art':'fuellen','kennung':'" + _p.Kennung + "','seite':'https://bank.example.evil.test/'}")["fehler"]);

            JObject liste = F("{'art':'liste','text':'ban'}");
            Assert.Equal("bank.example", (string)liste["treffer"].Single()["host"]);
            // All matches fit into this one answer.
            Assert.False((bool)liste["mehr"]);

            JObject eintrag = F("{'art':'eintrag','kennung':'" + _p.Kennung + "'}");
            Assert.Equal("anmeldung", (string)eintrag["art"]);
            Assert.True((bool)eintrag["hat_passwort"]);
            // "eintrag" reports that a password exists but never returns it; only "zeigen" and
            // "fuellen" do.
            Assert.Null(eintrag["passwort"]);

            Assert.Equal("geheim!", (string)F("{'art':'zeigen','kennung':'" + _p.Kennung + "'}")["passwort"]);
        }

        [Fact]
        public void Kopieren()
        {
            _p.Entsperren();
            _p.Versatz += TimeSpan.FromMinutes(2);
            JObject kopiert = F("{'art':'kopieren','kennung':'" + _p.Kennung + "','feld':'passwort'}");
            Assert.True((bool)kopiert["ok"], kopiert.ToString());
            Assert.True((int)kopiert["sekunden"] > 0);
            // The clipboard is read on the window's thread, because Windows Forms clipboard calls
            // need an STA thread.
            Assert.Equal("geheim!", _p.Fenster.Invoke(new Func<string>(System.Windows.Forms.Clipboard.GetText)));

            Assert.True((bool)F("{'art':'kopieren_text','wert':'Vorschlag-1'}")["ok"]);
            Assert.Equal("Vorschlag-1", _p.Fenster.Invoke(new Func<string>(System.Windows.Forms.Clipboard.GetText)));
            Assert.Equal("leer", (string)F("{'art':'kopieren_text','wert':''}")["fehler"]);
        }

        [Fact]
        public void AnlegenAendernLoeschenWirdGespeichert()
        {
            _p.Entsperren();
            JObject neu = F("{'art':'anlegen','titel':'Shop','benutzer':'bert','passwort':'pw-1','webseite':'https://shop.example'}");
            string kennung = (string)neu["kennung"];
            Assert.NotNull(kennung);
            // Only the fields that are sent change: the user stays "bert" while the title and
            // password are replaced.
            Assert.True((bool)F("{'art':'aendern','kennung':'" + kennung + "','titel':'Laden','passwort':'pw-2'}")["ok"]);
            Assert.Equal("kein_eintrag", (string)F("{'art':'aendern','kennung':'gibt-es-nicht','titel':'x'}")["fehler"]);

            // Reopens the file from disk with the key derived from the fixture's password, which
            // proves the change was saved.
            using (Tresor t = TresorDatei.Oeffnen(_p.Pfad, WelraNo.Tests.Kern.Hilfen.Schluessel(BrowserFenster.Passwort)))
            {
                Eintrag e = t.Eintraege().Single(x => x.Kennung == kennung);
                Assert.Equal("Laden", e.Titel);
                Assert.Equal("bert", e.Benutzer);
                Assert.Equal("pw-2", WelraNo.Tests.Kern.Hilfen.Passwort(e));
            }

            // Deleting moves the entry to the bin: the channel no longer finds it, but the saved
            // vault still holds it there.
            Assert.True((bool)F("{'art':'loeschen','kennung':'" + kennung + "'}")["ok"]);
            Assert.Equal("kein_eintrag", (string)F("{'art':'eintrag','kennung':'" + kennung + "'}")["fehler"]);
            using (Tresor t = TresorDatei.Oeffnen(_p.Pfad, WelraNo.Tests.Kern.Hilfen.Schluessel(BrowserFenster.Passwort)))
            {
                Assert.Contains(t.PapierkorbEintraege(), x => x.Kennung == kennung);
            }
        }

        [Fact]
        public void KandidatMeldenUebernehmenVerwerfen()
        {
            // Reported while locked; no target is worked out without the vault.
            _p.Sperren();
            string id = (string)F("{'art':'kandidat_melden','seite':'https://konto.neu.example/registrieren','benutzer':'carla','passwort':'neu-1'}")["id"];
            JObject liste = F("{'art':'kandidaten','seite':'https://konto.neu.example/'}");
            // The kind is JSON null, not missing, while the vault is locked.
            Assert.Equal(JTokenType.Null, liste["kandidaten"].Single()["art"].Type);

            _p.Entsperren();
            Assert.Equal("neu", (string)F("{'art':'kandidaten','seite':'https://konto.neu.example/'}")["kandidaten"].Single()["art"]);
            JObject uebernommen = F("{'art':'kandidat_uebernehmen','id':'" + id + "','bestaetigt':'neu'}");
            Assert.Equal("neu", (string)uebernommen["art"]);
            // The title is the page's host without its first label: konto.neu.example becomes
            // neu.example.
            Assert.Equal("neu.example", (string)uebernommen["titel"]);
            Assert.Single(F("{'art':'suchen','seite':'https://konto.neu.example/anmelden'}")["treffer"]);
            // Taking a candidate over uses it up, so a second attempt with the same id is refused.
            Assert.Equal("abgelaufen", (string)F("{'art':'kandidat_uebernehmen','id':'" + id + "','bestaetigt':'neu'}")["fehler"]);

            // The same password again is known already; another one is offered as a change.
            string zweite = (string)F("{'art':'kandidat_melden','seite':'https://konto.neu.example/','benutzer':'carla','passwort':'neu-2'}")["id"];
            Assert.Equal("aendern", (string)F("{'art':'kandidaten','seite':'https://konto.neu.example/'}")["kandidaten"].Single()["art"]);
            Assert.True((bool)F("{'art':'kandidat_verwerfen','id':'" + zweite + "'}")["ok"]);
            Assert.Empty(F("{'art':'kandidaten','seite':'https://konto.neu.example/'}")["bekannt"]);
        }

        [Fact]
        public void VorgangMitWindowsHello()
        {
            _p.Sperren();
            // Hello stays refused until it is set up for the vault and allowed for the browser in
            // the device settings.
            Assert.Equal("weg_nicht_erlaubt", (string)F("{'art':'entsperren','weg':'hello'}")["fehler"]);

            // Set up Windows Hello (the stand-in) for the vault, and allow it in the browser.
            byte[] schluessel = WelraNo.Tests.Kern.Hilfen.Schluessel(BrowserFenster.Passwort);
            Assert.True(Schnellentsperren.WegEinrichten(EntsperrWeg.Hello, schluessel, null).Result.Eingerichtet);
            GeraeteEinstellungen geraet = GeraeteEinstellungen.Laden();
            geraet.BrowserHello = true;
            geraet.Speichern();

            Assert.Contains("hello", F("{'art':'zustand'}")["wege"].Select(w => (string)w));
            // Hello does not answer at once; it starts a process whose id comes back as "vorgang".
            Assert.Equal("hello", (string)F("{'art':'entsperren','weg':'hello'}")["vorgang"]);
            JObject stand = null;
            // Polls for up to 10000 until the process leaves "laeuft"; the assignment inside the
            // lambda keeps the last answer for the checks below.
            TresorLauf.Warten(() => (string)(stand = F("{'art':'vorgang'}"))["stand"] != "laeuft", 10000);
            Assert.Equal("fertig", (string)stand["stand"]);
            Assert.True((bool)F("{'art':'zustand'}")["entsperrt"]);
            // Cancelling after the process has finished is still answered with ok.
            Assert.True((bool)F("{'art':'vorgang_abbrechen'}")["ok"]);
            // Removes the Hello way again; the BrowserHello device setting stays as set above.
            Schnellentsperren.WegEntfernen(EntsperrWeg.Hello);
        }

        [Fact]
        public void KanalBleibtFreiUndMeldetStoerung()
        {
            // A connection that sends nothing holds no other request up.
            using (var haengt = new NamedPipeClientStream(".", HauptFenster.KanalName, PipeDirection.InOut))
            {
                // Connects without sending anything and waits at most 1500 ms for the pipe.
                haengt.Connect(1500);
                Assert.True((bool)F("{'art':'zustand'}")["ok"]);
            }
            // A handler that throws (a text that is no string) is answered, not dropped.
            _p.Entsperren();
            // An object where a string is expected makes the handler throw, and the answer is
            // "stoerung", not a dropped connection.
            Assert.Equal("stoerung", (string)F("{'art':'liste','text':{}}")["fehler"]);
        }

        [Fact]
        public void UnbekanntFremdGesperrtGebremst()
        {
            Assert.Equal("unbekannt", (string)F("{'art':'formular_senden'}")["fehler"]);
            Assert.Equal("herkunft", (string)_p.Frage("{'art':'zustand'}", "chrome-extension://fremd/")["fehler"]);

            _p.Sperren();
            // Both search and copy are refused while the vault is locked.
            Assert.Equal("gesperrt", (string)F("{'art':'suchen','seite':'https://bank.example/'}")["fehler"]);
            Assert.Equal("gesperrt", (string)F("{'art':'kopieren','kennung':'" + _p.Kennung + "','feld':'passwort'}")["fehler"]);

            // Every 5th wrong master password pauses the next tries, for 60 s at first.
            for (int i = 0; i < 5; i++)
                Assert.Equal("falsch", (string)F("{'art':'entsperren','weg':'hauptpasswort','passwort':'nein'}")["fehler"]);
            // While the pause lasts, even the right password is refused.
            JObject gebremst = F("{'art':'entsperren','weg':'hauptpasswort','passwort':'" + BrowserFenster.Passwort + "'}");
            Assert.Equal("gebremst", (string)gebremst["fehler"]);
            // The range allows for the seconds that pass between the fifth wrong try and this
            // request.
            Assert.InRange((int)gebremst["sekunden"], 55, 60);
            Assert.InRange((int)F("{'art':'zustand'}")["gebremst_sekunden"], 55, 60);
            // Moving the clock 61 seconds on ends the 60 s pause without waiting for it.
            _p.Versatz += TimeSpan.FromSeconds(61);
            _p.Entsperren();

            // At most 20 passwords a minute leave the program.
            _p.Versatz += TimeSpan.FromMinutes(2);
            for (int i = 0; i < 20; i++)
                Assert.True((bool)F("{'art':'zeigen','kennung':'" + _p.Kennung + "'}")["ok"]);
            // The 21st password within the same minute is refused.
            Assert.Equal("gebremst", (string)F("{'art':'zeigen','kennung':'" + _p.Kennung + "'}")["fehler"]);
            // Leaves the clock past this minute so that the next test sharing the fixture is not
            // braked.
            _p.Versatz += TimeSpan.FromMinutes(2);
        }
    }
}
