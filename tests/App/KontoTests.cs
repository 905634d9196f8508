using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Abgleich;
using WelraNo.App;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>Account and sync (J27-J36) in the program against the server stand-in (out/stubs).</summary>
    [Collection("Programmfenster")]
    public class KontoTests : IClassFixture<SchnellServer>
    {
        private readonly SchnellServer _server;
        public KontoTests(SchnellServer server) { _server = server; }

        private static string NeueEmail() { return "k" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org"; }

        /// <summary>Opens Extras → Konto und Abgleich on the window's open vault, runs was on it, closes it.</summary>
        internal static async Task<T> Konto<T>(HauptFenster w, Func<KontoDialog, Task<T>> was)
        {
            using (var d = new KontoDialog(SchnellFenster.Privat<string>(w, "_pfad"), a => HauptFenster.Verbindung(a)))
            {
                d.Schluessel = SchnellFenster.Privat<GeschuetzterWert>(w, "_schluessel");
                d.RueckfrageFunktion = (o, t, c, k, i) => DialogResult.Yes;
                d.Show();
                try { return await was(d); }
                finally { d.Close(); }
            }
        }

        /// <summary>J27: create the account in the dialog and confirm the mailed code.</summary>
        internal string KontoAnlegen(SchnellFenster f, string email)
        {
            string vorher = _server._mailcode;
            return f.Auf(() => Konto(f.Fenster, async d =>
            {
                await d.Registrieren(_server.Adresse, email, "probe", SchnellFenster.Passwort, true);
                Assert.Equal(KontoSeite.Code, d.Seite);
                await d.Bestaetigen(_server.Mailcode(vorher));
                Assert.Equal(KontoSeite.Verbunden, d.Seite);
                return d.MeldungText;
            }));
        }

        /// <summary>Runs test on an unlocked window with a new account (J27) of the e-mail given, synced once unless not asked.</summary>
        private void MitKonto(Action<SchnellFenster, string> test, bool abgleichen = true)
        {
            using (var f = new SchnellFenster())
            {
                f.MitPasswort();
                string email = NeueEmail();
                KontoAnlegen(f, email);
                if (abgleichen) Abgleichen(f);
                test(f, email);
            }
        }

        /// <summary>As <see cref="MitKonto"/>, with a second PC that has fetched the vault.</summary>
        private void MitZweitemPc(Action<SchnellFenster, ZweiterPc, string> test)
        {
            MitKonto((f, email) => { using (var b = new ZweiterPc(f, _server.Adresse, email)) test(f, b, email); });
        }

        /// <summary>F5: one sync by hand; gives the status-bar text.</summary>
        internal static async Task<string> Abgleichen(HauptFenster w)
        {
            await w.Abgleichen(true);
            return SchnellFenster.Privat<ToolStripStatusLabel>(w, "_abgleichStatus").Text;
        }

        internal static string Abgleichen(SchnellFenster f) { return f.Auf(() => Abgleichen(f.Fenster)); }

        internal static string Status(SchnellFenster f) { return f.Auf(() => SchnellFenster.Privat<ToolStripStatusLabel>(f.Fenster, "_abgleichStatus").Text); }

        private const string NeuesPasswort = "Fluss-Stein-Nebel-8";

        /// <summary>Datei → Hauptpasswort ändern … after the dialog's OK (J10).</summary>
        internal static Task<bool> Wechseln(HauptFenster w, string neu = NeuesPasswort, string bisher = SchnellFenster.Passwort)
        {
            return w.HauptpasswortSetzen(GeschuetzterWert.AusText(neu), GeschuetzterWert.AusText(bisher));
        }

        /// <summary>Runs was while the server cannot be reached.</summary>
        internal static T Offline<T>(Func<T> was)
        {
            string weg = SchnellServer.FreieAdresse();
            var vorher = HauptFenster.Verbindung;
            HauptFenster.Verbindung = a => new ServerVerbindung(weg);
            try { return was(); }
            finally { HauptFenster.Verbindung = vorher; }
        }

        /// <summary>The salt the server gives for the account now (a new one after a key change).</summary>
        private string ServerSalz(string email)
        {
            using (var v = new ServerVerbindung(_server.Adresse)) return Convert.ToBase64String(v.Vorab(email).Result.Salz);
        }

        /// <summary>Waits until no sync runs in the window (the one after an unlock or a save).</summary>
        internal static void Ruhig(SchnellFenster f, HauptFenster w)
        {
            for (int i = 0; i < 600 && f.Auf(() => SchnellFenster.Privat<bool>(w, "_abgleichLaeuft")); i++)
                System.Threading.Thread.Sleep(50);
        }

        internal static Tresor Offen(HauptFenster w) { return SchnellFenster.Privat<Tresor>(w, "_tresor"); }

        /// <summary>Adds an entry the way the entry dialog's OK does (saved, marked for sync).</summary>
        internal static async Task<string[]> Neu(HauptFenster w, string titel)
        {
            Tresor t = Offen(w);
            Eintrag e = t.NeuerEintrag(EintragsArt.Anmeldung);
            e.SetzeFeld("Title", titel);
            await w.NeuUebernehmen(t, e);
            return Titel(w);
        }

        internal static string[] Titel(HauptFenster w) { return Offen(w).Eintraege().Select(e => e.Titel).OrderBy(t => t).ToArray(); }

        /// <summary>
        /// A second PC: its own account file; its vault fetched by the setup wizard (J5) and its
        /// main window opened with the result, as the start does, on the same UI thread.
        /// </summary>
        internal sealed class ZweiterPc : IDisposable
        {
            private readonly SchnellFenster _f;
            private readonly string _konto;
            internal HauptFenster Fenster;

            internal ZweiterPc(SchnellFenster f, string adresse, string email)
            {
                _f = f;
                _konto = System.IO.Path.Combine(f.Ordner, "b", "konto.dat");
                string pfad = System.IO.Path.Combine(f.Ordner, "b", "t.kdbx");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pfad));
                Auf(async () =>
                {
                    using (var a = new EinrichtungsAssistent())
                    {
                        a.KontoFelderSetzen(pfad);
                        Assert.True(await a.TresorHolen(adresse, email, SchnellFenster.Passwort, null), a.KontoMeldung);
                        Fenster = new HauptFenster(a.Ergebnis.Pfad, a.Ergebnis.Tresor, a.Ergebnis.Schluessel);
                    }
                    Fenster.VerborgenGestartet = true;
                    return 0;
                });
            }

            /// <summary>Runs was on this PC (its account file), and waits for its sync.</summary>
            internal T Auf<T>(Func<Task<T>> was)
            {
                string vorher = KontoSpeicher.Pfad;
                KontoSpeicher.Pfad = _konto;
                try
                {
                    T ergebnis = _f.Auf(was);
                    if (Fenster != null) Ruhig(_f, Fenster);
                    return ergebnis;
                }
                finally { KontoSpeicher.Pfad = vorher; Schnellentsperren.AktuellerTresor = _f.Pfad; }
            }

            internal KontoDaten Konto() { return Auf(() => Task.FromResult(KontoSpeicher.Laden())); }

            internal string Abgleichen() { return Auf(() => KontoTests.Abgleichen(Fenster)); }

            public void Dispose() { Auf(() => { Fenster?.Dispose(); return Task.FromResult(0); }); }
        }

        /// <summary>Answers the next window of type F the program opens, from a timer as a user would.</summary>
        internal static void Beantworten<F>(Func<F, Task> was) where F : Form
        {
            var zeit = new Timer { Interval = 100 };
            zeit.Tick += async delegate
            {
                F offen = Application.OpenForms.OfType<F>().FirstOrDefault(x => x.Visible);
                if (offen == null) return;
                zeit.Dispose();
                await was(offen);
            };
            zeit.Start();
        }

        private long _schritt;

        /// <summary>The authenticator app: the code of a fresh 30-s step each time (the server takes each once).</summary>
        private string Code(string geheim)
        {
            var null1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            _schritt = Math.Max((long)(DateTime.UtcNow - null1970).TotalSeconds / 30 - 1, _schritt + 1);
            Assert.True(Totp.Base32Dekodieren(geheim.Replace(" ", ""), out byte[] g));
            return new Totp(g).Code(null1970.AddSeconds(_schritt * 30));
        }

        /// <summary>Runs vorher once, before the first upload (PUT) goes out.</summary>
        internal sealed class Dazwischen : System.Net.Http.DelegatingHandler
        {
            private Func<Task> _vorher;
            internal Dazwischen(Func<Task> vorher) : base(new System.Net.Http.HttpClientHandler()) { _vorher = vorher; }

            protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage r, System.Threading.CancellationToken c)
            {
                Func<Task> vorher = _vorher;
                if (r.Method == System.Net.Http.HttpMethod.Put && vorher != null) { _vorher = null; await vorher(); }
                return await base.SendAsync(r, c);
            }
        }

        /// <summary>J27: create the account; a code sent anew voids the first; the right one connects, and the sync uploads the vault.</summary>
        [Fact]
        public void KontoAnlegenUndBestaetigen()
        {
            using (var f = new SchnellFenster())
            {
                f.MitPasswort();
                string erster = _server._mailcode;
                f.Auf(() => Konto(f.Fenster, async d =>
                {
                    TresorLauf.Knopf(d, "Konto anlegen …").PerformClick();
                    await d.Registrieren(_server.Adresse, NeueEmail(), "probe", SchnellFenster.Passwort, true);
                    erster = _server.Mailcode(erster);
                    await d.CodeNeuKlick();
                    string zweiter = _server.Mailcode(erster);
                    await d.Bestaetigen(erster);
                    Assert.Equal("Der Code aus der E-Mail stimmt nicht.", d.MeldungText);
                    await d.Bestaetigen(zweiter);
                    Assert.Equal(KontoSeite.Verbunden, d.Seite);
                    return 0;
                }));
                Assert.Equal(f.Pfad, KontoSpeicher.Laden().TresorPfad);
                Assert.Contains("Abgeglichen um", Abgleichen(f));
                Assert.Equal(1, KontoSpeicher.Laden().Version);
            }
        }

        /// <summary>
        /// J5 and J29: a second PC fetches the vault in the wizard; a change there reaches the first
        /// PC at its next unlock; changes on both sides are merged after a conflicting upload.
        /// </summary>
        [Fact]
        public void ZweiPcsGleichenAb()
        {
            MitZweitemPc((f, b, _) =>
            {
                f.Sperren();
                b.Auf(() => Neu(b.Fenster, "Vom Zweiten"));
                Assert.Contains("Abgeglichen um", b.Abgleichen());
                f.MitPasswort();
                Ruhig(f, f.Fenster);
                Assert.Equal(new[] { "Vom Zweiten" }, f.Auf(() => Titel(f.Fenster)));

                f.Auf(() => Neu(f.Fenster, "A"));
                Assert.True(f.Auf(() => SchnellFenster.Privat<Timer>(f.Fenster, "_abgleichVerzoegerung").Enabled));
                b.Auf(() => Neu(b.Fenster, "B"));
                KontoDaten kb = b.Konto();
                // B's state reaches the server just before A uploads: A's upload meets "konflikt".
                var vorher = HauptFenster.Verbindung;
                HauptFenster.Verbindung = a => new ServerVerbindung(a, new Dazwischen(async () =>
                {
                    using (var v = new ServerVerbindung(a) { Token = kb.Token })
                        await v.Hochladen(System.IO.File.ReadAllBytes(kb.TresorPfad), kb.Version);
                }));
                try { Assert.Equal("Abgeglichen: 1 neuer Eintrag vom Server übernommen.", Abgleichen(f)); }
                finally { HauptFenster.Verbindung = vorher; }
                Assert.False(KontoSpeicher.Laden().LokalGeaendert);
                b.Abgleichen();
                Assert.Equal(new[] { "A", "B", "Vom Zweiten" }, b.Auf(() => Task.FromResult(Titel(b.Fenster))));
            });
        }

        /// <summary>
        /// J10 and J30: the master password changed on one PC also changes the account's key at the
        /// server; the other PC is signed out, logs in with the new one and takes it over.
        /// </summary>
        [Fact]
        public void HauptpasswortWechselUndUebernahme()
        {
            MitZweitemPc((f, b, email) =>
            {
                Assert.True(f.Auf(() => Wechseln(f.Fenster)));
                Ruhig(f, f.Fenster);
                KontoDaten k = KontoSpeicher.Laden();
                Assert.Null(k.AusstehendNeu);
                Assert.False(k.LokalGeaendert);
                Assert.Equal(ServerSalz(email), k.Salz);

                Assert.Equal(WelraNo.App.Abgleich.HauptpasswortAnderswoText, b.Abgleichen());
                Assert.Equal(KontoSeite.Verbunden, b.Auf(() => Konto(b.Fenster, async d =>
                {
                    Assert.Equal(KontoSeite.Anmelden, d.Seite);
                    await d.Anmelden(_server.Adresse, email, NeuesPasswort, null);
                    return d.Seite;
                })));
                Assert.Equal("Das neue Hauptpasswort vom anderen Gerät gilt jetzt auch hier.", b.Auf(() =>
                {
                    Beantworten<NeuesHauptpasswortDialog>(d =>
                    {
                        SchnellFenster.Privat<TextBox>(d, "_passwort").Text = NeuesPasswort;
                        return d.Pruefen();
                    });
                    return Abgleichen(b.Fenster);
                }));
                KontoDaten kb = b.Konto();
                Assert.Equal(k.Salz, kb.Salz);
                TresorDatei.Oeffnen(kb.TresorPfad, WelraNo.Tests.Kern.Hilfen.Schluessel(NeuesPasswort)).Dispose();
            });
        }

        /// <summary>
        /// J10: a change made while the server is unreachable stays pending; a second change finishes
        /// it, since the server still knows the key before the first.
        /// </summary>
        [Fact]
        public void HauptpasswortWechselAusstehend()
        {
            MitKonto((f, email) =>
            {
                Assert.True(Offline(() => { bool ok = f.Auf(() => Wechseln(f.Fenster)); Ruhig(f, f.Fenster); return ok; }));
                Assert.NotNull(KontoSpeicher.Laden().AusstehendNeu);
                Assert.True(f.Auf(() => Wechseln(f.Fenster, "Dritt-Pass-Wort-9", NeuesPasswort)));
                KontoDaten k = KontoSpeicher.Laden();
                Assert.Null(k.AusstehendNeu);
                Assert.Equal(ServerSalz(email), k.Salz);
            });
        }

        /// <summary>Turns two-factor on in the account dialog ("Zweiter Faktor …"); gives the secret.</summary>
        private string ZweiterFaktorAn(KontoDialog d)
        {
            string geheim = null;
            Beantworten<ZweiterFaktorDialog>(async z =>
            {
                z.Hauptpasswort = SchnellFenster.Passwort;
                await z.EinrichtenKlick();
                Assert.True(z.QrSichtbar);
                geheim = SchnellFenster.Privat<Label>(z, "_geheimnis").Text;
                z.Code = Code(geheim);
                await z.BestaetigenKlick();
            });
            TresorLauf.Knopf(d, "Zweiter Faktor …").PerformClick();
            Assert.True(KontoSpeicher.Laden().ZweiterFaktor);
            return geheim;
        }

        /// <summary>
        /// J31 and J28: turn two-factor on in the dialog; sign this PC out and log in again, now with
        /// the code the server asks for; turn two-factor off.
        /// </summary>
        [Fact]
        public void ZweiterFaktorUndAnmelden()
        {
            MitKonto((f, email) =>
            {
                string geheim = null;
                f.Auf(() => Konto(f.Fenster, async d =>
                {
                    geheim = ZweiterFaktorAn(d);
                    await d.DiesesGeraetAbmelden();
                    Assert.Null(KontoSpeicher.Laden());
                    TresorLauf.Knopf(d, "Ich habe schon ein Konto").PerformClick();
                    await d.Anmelden(_server.Adresse, email, NeuesPasswort, null);
                    Assert.StartsWith("Das ist nicht das Hauptpasswort dieses Tresors.", d.MeldungText);
                    await d.Anmelden(_server.Adresse, email, SchnellFenster.Passwort, null);
                    Assert.True(d.CodefeldSichtbar);
                    await d.Anmelden(_server.Adresse, email, SchnellFenster.Passwort, Code(geheim));
                    Assert.Equal(KontoSeite.Verbunden, d.Seite);

                    Beantworten<ZweiterFaktorDialog>(async z =>
                    {
                        z.AusschaltenKlick();
                        z.Hauptpasswort = SchnellFenster.Passwort;
                        z.Code = Code(geheim);
                        await z.BestaetigenKlick();
                    });
                    TresorLauf.Knopf(d, "Zweiter Faktor …").PerformClick();
                    return 0;
                }));
                Assert.False(KontoSpeicher.Laden().ZweiterFaktor);
            }, abgleichen: false);
        }

        /// <summary>J32: list the devices, sign the other PC out (its next sync asks for a new login), sign this PC out.</summary>
        [Fact]
        public void GeraeteAbmelden()
        {
            MitZweitemPc((f, b, _) =>
            {
                f.Auf(() => Konto(f.Fenster, async d =>
                {
                    await d.GeraeteLaden();
                    Assert.Equal(2, d.GeraeteAnzahl);
                    int fremd = Enumerable.Range(0, 2).First(i => !((Geraet)SchnellFenster.Privat<ListView>(d, "_geraete").Items[i].Tag).Dieses);
                    d.WaehleGeraet(fremd);
                    Assert.True(d.GeraetAbmeldenSichtbar);
                    await d.GeraetAbmeldenKlick();
                    Assert.Equal(1, d.GeraeteAnzahl);
                    return 0;
                }));
                Assert.Equal("Abgleich angehalten: Bitte unter Extras → Konto und Abgleich neu anmelden.", b.Abgleichen());
                Assert.Equal(KontoSeite.Wahl, f.Auf(() => Konto(f.Fenster, async d =>
                {
                    await d.DiesesGeraetAbmelden();
                    return d.Seite;
                })));
                Assert.Null(KontoSpeicher.Laden());
            });
        }

        /// <summary>J33: list the older versions the server keeps and save one as a file; the open vault is refused as target.</summary>
        [Fact]
        public void AeltereFassungSpeichern()
        {
            MitKonto((f, _) =>
            {
                f.Auf(() => Neu(f.Fenster, "Neu"));
                Abgleichen(f);
                string ziel = System.IO.Path.Combine(f.Ordner, "alt.kdbx");
                string meldung = null, verboten = null;
                f.Auf(() => Konto(f.Fenster, d =>
                {
                    Beantworten<FassungenDialog>(async a =>
                    {
                        await a.Laden();
                        Assert.Equal(1, a.Anzahl);
                        a.Zielpfad = v => f.Pfad;
                        await a.SpeichernKlick();
                        verboten = a.MeldungText;
                        a.Zielpfad = v => ziel;
                        await a.SpeichernKlick();
                        meldung = a.MeldungText;
                        a.Close();
                    });
                    TresorLauf.Knopf(d, "Ältere Fassung holen …").PerformClick();
                    return Task.FromResult(0);
                }));
                Assert.StartsWith("Das ist dein offener Tresor.", verboten);
                Assert.Equal("Gespeichert: alt.kdbx", meldung);
                using (Tresor alt = TresorDatei.Oeffnen(ziel, WelraNo.Tests.Kern.Hilfen.Schluessel(SchnellFenster.Passwort)))
                    Assert.Empty(alt.Eintraege());
            });
        }

        /// <summary>J34: the login history shows this PC's unlocks and the server's logins; the failures filter.</summary>
        [Fact]
        public void Anmeldeverlauf()
        {
            MitKonto((f, _) =>
            {
                f.Sperren();
                Assert.Equal(EntsperrErgebnis.Falsch, f.MitPasswort("falsch"));
                f.MitPasswort();
                Ruhig(f, f.Fenster);
                KontoDaten k = KontoSpeicher.Laden();
                using (var v = new ServerVerbindung(k.Server) { Token = k.Token })
                    Assert.Contains(v.Verlauf().Result, e => e.AmGeraet && !e.Erfolg);
                var zeilen = f.Auf(async () =>
                {
                    using (var d = new AnmeldeverlaufDialog(AnmeldeverlaufSpeicher.Ablage, k, HauptFenster.Verbindung))
                    {
                        await d.Laden();
                        var alle = Enumerable.Range(0, d.Anzahl).Select(i => d.Zelle(i, 3) + " " + d.Zelle(i, 4)).ToList();
                        d.NurFehlschlaege = true;
                        alle.Add(d.Anzahl + " " + d.Zelle(0, 4));
                        return alle;
                    }
                });
                Assert.Contains("127.0.0.1 erfolgreich", zeilen);
                Assert.Contains("am Gerät erfolgreich", zeilen);
                Assert.StartsWith("1 fehlgeschlagen", zeilen.Last());
            }, abgleichen: false);
        }

        /// <summary>J35: delete the account with the master password; it is gone at the server too.</summary>
        [Fact]
        public void KontoLoeschen()
        {
            MitKonto((f, email) =>
            {
                string meldung = f.Auf(() => Konto(f.Fenster, async d =>
                {
                    TresorLauf.Knopf(d, "Mehr …").PerformClick();
                    TresorLauf.Knopf(d, "Konto löschen …").PerformClick();
                    await d.KontoLoeschen(SchnellFenster.Passwort, null);
                    Assert.Equal(KontoSeite.Wahl, d.Seite);
                    Assert.Null(KontoSpeicher.Laden());
                    TresorLauf.Knopf(d, "Ich habe schon ein Konto").PerformClick();
                    await d.Anmelden(_server.Adresse, email, SchnellFenster.Passwort, null);
                    return d.MeldungText;
                }));
                Assert.Equal("E-Mail-Adresse oder Hauptpasswort stimmen nicht.", meldung);
            }, abgleichen: false);
        }

        private void Sperre(string email, bool an)
        {
            using (var http = new System.Net.Http.HttpClient())
            {
                var inhalt = new System.Net.Http.StringContent("{\"email\":\"" + email + "\",\"gesperrt\":" + (an ? "true" : "false") + "}");
                Assert.True(http.PostAsync(_server.Adresse + "index.php?route=betrieb/sperre", inhalt).Result.IsSuccessStatusCode);
            }
        }

        /// <summary>
        /// J36: the operator's lock (403 gesperrt) during a sync locks the vault and shows the locked
        /// window; "check again" clears it once released; while locked no unlock opens the vault, and
        /// the locked window deletes the account.
        /// </summary>
        [Fact]
        public void BetreiberSperre()
        {
            MitKonto((f, email) =>
            {
                Sperre(email, true);
                string erst = null;
                f.Auf(() =>
                {
                    Beantworten<GesperrtFenster>(async g =>
                    {
                        await g.ErneutPruefen();
                        erst = g.Rueckmeldung;
                        Sperre(email, false);
                        await g.ErneutPruefen();
                    });
                    return Abgleichen(f.Fenster);
                });
                Assert.Equal("Der Zugang ist weiterhin gesperrt. Wende dich an den Betreiber.", erst);
                Assert.True(f.Auf(() => f.Fenster.IstGesperrt));
                Assert.False(KontoSpeicher.Laden().Gesperrt);
                Assert.Equal(EntsperrErgebnis.Offen, f.MitPasswort());
                Ruhig(f, f.Fenster);

                // A lock remembered from before: no unlock opens the vault, even offline; the
                // locked window deletes the account.
                Sperre(email, true);
                f.Sperren();
                Startablauf.SperreMerken(true);
                Assert.Equal(EntsperrErgebnis.Betreiber, f.Auf(() =>
                {
                    Beantworten<GesperrtFenster>(g =>
                    {
                        g.LoeschenBestaetigen = t => true;
                        return g.KontoLoeschen(SchnellFenster.Passwort, null);
                    });
                    return f.Fenster.EntsperrenMitHauptpasswort(GeschuetzterWert.AusText(SchnellFenster.Passwort), EntsperrWeg.Hauptpasswort);
                }));
                TresorLauf.Warten(() => KontoSpeicher.Laden() == null, 10000);
                Assert.Null(KontoSpeicher.Laden());
                Assert.Equal(EntsperrErgebnis.Offen, f.MitPasswort());
            });
        }

        /// <summary>
        /// J10 with two-factor: the change asks for the code; without one it stays pending, the sync
        /// says so, and the account dialog finishes it with a code.
        /// </summary>
        [Fact]
        public void HauptpasswortWechselMitCode()
        {
            MitKonto((f, email) =>
            {
                string geheim = f.Auf(() => Konto(f.Fenster, d => Task.FromResult(ZweiterFaktorAn(d))));
                Assert.True(f.Auf(() =>
                {
                    Beantworten<CodeAbfrageDialog>(c => { c.Close(); return Task.FromResult(0); });
                    return Wechseln(f.Fenster);
                }));
                Ruhig(f, f.Fenster);
                Assert.True(KontoSpeicher.Laden().AusstehendNurMitEingabe);
                Assert.EndsWith("bitte unter Extras → Konto und Abgleich bestätigen.", Abgleichen(f));
                f.Auf(() => Konto(f.Fenster, async d =>
                {
                    Assert.Same(d.WechselKnopf, d.HauptAktion);
                    await d.SchluesselwechselAbschliessen(Code(geheim));
                    return 0;
                }));
                KontoDaten k = KontoSpeicher.Laden();
                Assert.Null(k.AusstehendNeu);
                Assert.Equal(ServerSalz(email), k.Salz);
            }, abgleichen: false);
        }

        /// <summary>Offline the sync waits with the changes kept for upload; the next sync uploads them.</summary>
        [Fact]
        public void AbgleichOhneServer()
        {
            MitKonto((f, _) =>
            {
                Assert.StartsWith("Abgleich ausstehend: Der Server ist gerade nicht erreichbar.", Offline(() => Abgleichen(f)));
                Assert.True(KontoSpeicher.Laden().LokalGeaendert);
                Assert.Contains("Abgeglichen um", Abgleichen(f));
                Assert.False(KontoSpeicher.Laden().LokalGeaendert);
            }, abgleichen: false);
        }

        /// <summary>J5 error paths: a wrong master password writes nothing; with two-factor on the wizard asks for the code.</summary>
        [Fact]
        public void AssistentFragtCode()
        {
            MitKonto((f, email) =>
            {
                string geheim = f.Auf(() => Konto(f.Fenster, d => Task.FromResult(ZweiterFaktorAn(d))));
                string pfad = System.IO.Path.Combine(f.Ordner, "geholt.kdbx");
                f.Auf(async () =>
                {
                    using (var a = new EinrichtungsAssistent())
                    {
                        a.KontoFelderSetzen(pfad);
                        Assert.False(await a.TresorHolen(_server.Adresse, email, NeuesPasswort, null));
                        Assert.Equal("E-Mail-Adresse oder Hauptpasswort stimmen nicht.", a.KontoMeldung);
                        Assert.False(await a.TresorHolen(_server.Adresse, email, SchnellFenster.Passwort, null));
                        Assert.True(a.KontoCodeSichtbar);
                        Assert.False(System.IO.File.Exists(pfad));
                        Assert.True(await a.TresorHolen(_server.Adresse, email, SchnellFenster.Passwort, Code(geheim)));
                        a.Ergebnis.Tresor.Dispose();
                    }
                    return 0;
                });
                Assert.True(System.IO.File.Exists(pfad));
                Assert.True(KontoSpeicher.Laden().ZweiterFaktor);
            });
        }

        /// <summary>
        /// J10, a pending change meets a state the other PC uploaded with the previous password: the
        /// change is finished, the previous password read that state, and the merged one goes up.
        /// </summary>
        [Fact]
        public void AusstehenderWechselTrifftFremdenStand()
        {
            MitZweitemPc((f, b, _) =>
            {
                Assert.True(Offline(() => { bool ok = f.Auf(() => Wechseln(f.Fenster)); Ruhig(f, f.Fenster); return ok; }));
                b.Auf(() => Neu(b.Fenster, "B"));
                b.Abgleichen();
                f.Sperren();
                f.Auf(async () =>
                {
                    Beantworten<NeuesHauptpasswortDialog>(d =>
                    {
                        SchnellFenster.Privat<TextBox>(d, "_passwort").Text = SchnellFenster.Passwort;
                        return d.Pruefen();
                    });
                    return await f.Fenster.EntsperrenMitHauptpasswort(GeschuetzterWert.AusText(NeuesPasswort), EntsperrWeg.Hauptpasswort);
                });
                // The question comes after the sync after the unlock has ended.
                TresorLauf.Warten(() => Status(f).StartsWith("Stand"), 10000);
                Assert.Equal("Stand vom Server übernommen. Dein neues Hauptpasswort bleibt.", Status(f));
                Assert.Contains("Abgeglichen um", Abgleichen(f));
                Assert.Equal(new[] { "B" }, f.Auf(() => Titel(f.Fenster)));
                KontoDaten k = KontoSpeicher.Laden();
                Assert.Null(k.AusstehendNeu);
                Assert.False(k.LokalGeaendert);
                Assert.Equal(WelraNo.App.Abgleich.HauptpasswortAnderswoText, b.Abgleichen());
            });
        }
    }
}
