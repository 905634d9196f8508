/*
 * Drives the settings, look, help, autostart, new-version and extension-folder jobs through the
 * program window, and checks what the program hands on and what survives a restart. Each test
 * instance swaps the program-wide opener Oberflaeche.Starter for a recorder in its constructor and
 * puts the captured one back in Dispose, so Geoeffnet can wait for the n-th target handed over.
 * Scenarios that must read the registry and settings fresh run in a child process started by Kind,
 * with HOME set to an empty folder. Inside that child they call Beenden and Starten themselves to
 * simulate a restart. The shared collection keeps these tests from running alongside others that
 * change the same static state.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Win32;
using PribeNex;
using WelraNo.App;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>J44-J49: settings, look, help, autostart, new-version notice, extension folder.</summary>
    [Collection("Programmfenster")]
    public class EinstellungTests : IDisposable
    {
        /// <summary>
        /// Read once when the type is initialised, before any constructor has replaced it, so it
        /// holds whatever opener Oberflaeche.Starter had before these tests; Dispose and the
        /// no-opener checks put it back.
        /// </summary>
        private static readonly Action<string> Starter = Oberflaeche.Starter;
        /// <summary>
        /// Targets handed to the recording opener, in call order; the opener and the test's reads
        /// both lock the list.
        /// </summary>
        private readonly List<string> _geoeffnet = new List<string>();

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts with an empty record
        /// and its own recorder.
        /// </summary>
        public EinstellungTests() { Oberflaeche.Starter = ziel => { lock (_geoeffnet) _geoeffnet.Add(ziel); }; }

        /// <summary>
        /// Restores the opener after every test, including tests that already put it back
        /// themselves.
        /// </summary>
        public void Dispose() { Oberflaeche.Starter = Starter; }

        /// <summary>Waits until the program's opener was handed the n-th target; gives it.</summary>
        private string Geoeffnet(int n)
        {
            // Polls until at least n targets were recorded; n counts from one, so Geoeffnet(1)
            // returns the item at index 0.
            TresorLauf.Warten(() => { lock (_geoeffnet) return _geoeffnet.Count >= n; });
            lock (_geoeffnet) return _geoeffnet[n - 1];
        }

        /// <summary>
        /// Runs one of the scenarios below in a process of its own with a fresh HOME: Mono takes HOME
        /// (and with it the registry) at the start of a process only.
        /// </summary>
        private static void Kind(string szenario)
        {
            // A Guid in the name gives each run its own folder for the launcher and the child's
            // HOME.
            string ordner = Path.Combine(Path.GetTempPath(), "welrano-kind-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ordner, "home"));
            try
            {
                // The launcher loads the assembly named by its first argument, takes the type
                // named by the second and invokes the non-public static method named by the third;
                // STAThread gives the child the single-threaded apartment that Windows Forms needs
                // for dialogs and the clipboard.
                const string Programm = @"class K { [System.STAThread] static void Main(string[] a) {
  System.Reflection.Assembly.LoadFrom(a[0]).GetType(a[1]).GetMethod(a[2], System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null); } }";
                var angaben = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(ordner, "kind.exe") };
                using (var uebersetzer = new CSharpCodeProvider())
                    Assert.Empty(uebersetzer.CompileAssemblyFromSource(angaben, Programm).Errors);
                // Only the assembly path is quoted, because it may contain spaces; the type name
                // and scenario name are passed bare.
                var start = new ProcessStartInfo("mono", "kind.exe \"" + typeof(EinstellungTests).Assembly.Location + "\" "
                    + typeof(EinstellungTests).FullName + " " + szenario)
                {
                    WorkingDirectory = ordner, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // Only the child gets the new HOME, so anything it writes to the registry stays
                // inside this folder and goes when the folder is deleted.
                start.EnvironmentVariables["HOME"] = Path.Combine(ordner, "home");
                using (Process lauf = Process.Start(start))
                {
                    // Standard error is read asynchronously while standard output is read to its
                    // end. Reading the two pipes one after the other could stall if the child
                    // filled the one not being read.
                    var fehler = lauf.StandardError.ReadToEndAsync();
                    string ausgabe = lauf.StandardOutput.ReadToEnd();
                    // The whole scenario gets 120000 ms, two minutes; a hang fails here and does
                    // not block the run.
                    Assert.True(lauf.WaitForExit(120000));
                    // A non-zero exit code, such as from an assertion thrown inside the invoked
                    // scenario, fails the test and shows everything the child printed.
                    Assert.True(lauf.ExitCode == 0, ausgabe + fehler.Result);
                }
            }
            finally { Directory.Delete(ordner, true); }
        }

        [Fact]
        public void J44J47EinstellungenGeltenNachDemNeustart() { Kind(nameof(J44J47)); }

        /// <summary>
        /// J44 and J47 scenario, run only inside the child process. It sets every option, restarts
        /// within the same process and checks that each value came back from the settings file and
        /// the registry.
        /// </summary>
        private static void J44J47()
        {
            // A browser as Windows lists it, which writes down what it is asked to open.
            string ordner = Path.Combine(Path.GetTempPath(), "welrano-browser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            string browser = Path.Combine(ordner, "browser.sh");
            // The script writes all its arguments into geoeffnet.txt in the same folder; when that
            // file appears, this browser and not another opener was used.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" > " + ordner + "/geoeffnet.txt\n");
            // The script has to be executable before the registered command can launch it, and
            // waiting for chmod makes sure it is.
            Process.Start("chmod", "+x " + browser).WaitForExit();
            // Registering under StartMenuInternet makes Testbrowser one of the choices in
            // _browser; the default value of shell\open\command is the quoted script path followed
            // by %1 for the address.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Clients\StartMenuInternet\Testbrowser"))
            {
                k.SetValue(null, "Testbrowser");
                using (RegistryKey befehl = k.CreateSubKey(@"shell\open\command")) befehl.SetValue(null, "\"" + browser + "\" %1");
            }

            using (var l = new TresorLauf(fuellen: t =>
            {
                // Web's last modification is set three days back, stored as Base64 of the byte
                // form of the seconds since DateTime.MinValue. With the age value 2 set below, the
                // report lists it as Alt.
                WelraNo.Tests.Kern.Hilfen.Anmeldung(t, "Web", "a", "Kiefer-Rabe-Mond-93!", "https://web.example")
                    .Element.Element("Times").SetElementValue("LastModificationTime",
                        Convert.ToBase64String(BitConverter.GetBytes((long)(DateTime.UtcNow.AddDays(-3) - DateTime.MinValue).TotalSeconds)));
                // Bald expires in 20 days, inside the 30 set for _vorlauf below, so the report
                // lists it as LaeuftBald.
                WelraNo.Tests.Kern.Hilfen.Anmeldung(t, "Bald", "a", "Ulme-Fuchs-Stern-17?", "https://bald.example").SetzeAblauf(DateTime.UtcNow.AddDays(20));
            }).Entsperrt())
            {
                l.Menue("Extras", "Optionen …");
                // Each control is set through its private field and Speichern is pressed, so all
                // values go through the dialog's own save path.
                var optionen = l.Offen<EinstellungenDialog>(d =>
                {
                    SchnellFenster.Privat<NumericUpDown>(d, "_minuten").Value = 7;
                    SchnellFenster.Privat<CheckBox>(d, "_beimMinimieren").Checked = true;
                    SchnellFenster.Privat<NumericUpDown>(d, "_ablage").Value = 45;
                    SchnellFenster.Privat<CheckBox>(d, "_passwoerterZeigen").Checked = true;
                    SchnellFenster.Privat<CheckBox>(d, "_bildschirmfotos").Checked = true;
                    SchnellFenster.Privat<CheckBox>(d, "_autostart").Checked = true;
                    SchnellFenster.Privat<CheckBox>(d, "_feldsymbol").Checked = false;
                    ComboBox wahl = SchnellFenster.Privat<ComboBox>(d, "_browser");
                    wahl.SelectedItem = wahl.Items.Cast<EinstellungenDialog.BrowserAuswahl>().Single(b => b.Name == "Testbrowser");
                    SchnellFenster.Privat<NumericUpDown>(d, "_alter").Value = 2;
                    SchnellFenster.Privat<NumericUpDown>(d, "_vorlauf").Value = 30;
                    // Index 1 of the reminder choice; after the restart the window is checked for
                    // the report being due.
                    d.ErinnerungFuerTest.SelectedIndex = 1;
                    SchnellFenster.Privat<CheckBox>(d, "_datenleck").Checked = true;
                    SchnellFenster.Privat<NumericUpDown>(d, "_verlauf").Value = 3;
                    TresorLauf.Knopf(d, "Speichern").PerformClick();
                });
                // Waits for the dialog to close, so saving has finished before the registry and
                // restart checks.
                l.Bis(() => optionen.IsDisposed);

                // J47: the Run entry starts the program hidden in the tray.
                using (RegistryKey lauf = Registry.CurrentUser.OpenSubKey(Autostart.RunPfad))
                    Assert.Equal("\"" + Autostart.Programmpfad + "\" --infobereich", lauf.GetValue(Autostart.WertName));

                // A new start reads the file; what the first one left in memory is put back.
                l.Beenden();
                // The first start left these static values in memory. They are reset by hand, so
                // the checks after the restart prove the values came from storage.
                PasswortFeld.BeimOeffnenAnzeigen = false;
                Bildschirmschutz.Erlauben(false);
                // Loads the settings file as a new process would, before the window is unlocked
                // again.
                Oberflaeche.Einstellungen = Einstellungen.Laden();
                l.Entsperrt();
                l.Auf(() =>
                {
                    // Each check reads the object that the setting drives, not the dialog, so a
                    // value that was stored but never applied fails here.
                    Assert.Equal(TimeSpan.FromMinutes(7), l.Feld<SperrWaechter>("_sperre").SperreNach);
                    Assert.Equal(45, l.Feld<Zwischenablage>("_zwischenablage").HaltezeitSekunden);
                    Assert.True(PasswortFeld.BeimOeffnenAnzeigen);
                    Assert.Equal(Bildschirmschutz.WDA_NONE, Bildschirmschutz.Lesen(l.Fenster));
                    Assert.False(Oberflaeche.Einstellungen.FeldsymbolZeigen);
                    // Without a window manager under Xvfb a window does not minimise: only the stored value is seen.
                    Assert.True(Oberflaeche.Einstellungen.SperrenBeimMinimieren);
                    Assert.Equal(3, l.Feld<Tresor>("_tresor").VerlaufMaximum);
                    Assert.Equal("Sicherheitsbericht ist fällig", l.Feld<ToolStripStatusLabel>("_berichtFaellig").Text);
                    Assert.True(DatenleckLauf.Erlaubt(l.Fenster));
                });
                l.Waehle("Web");
                l.Menue("Bearbeiten", "Webseite öffnen");
                // The address reaches the registered test browser only if the browser choice
                // survived the restart; the wait ends once its script has written the file.
                TresorLauf.Warten(() => File.Exists(Path.Combine(ordner, "geoeffnet.txt")));
                l.Menue("Extras", "Sicherheitsbericht …");
                var bericht = l.Offen<SicherheitsberichtFenster>();
                // Findings are compared as title and kind, in the order the report lists them.
                Assert.Equal(new[] { "Bald LaeuftBald", "Web Alt" }, l.Auf(() => bericht.Befunde.Select(b => b.Eintrag.Titel + " " + b.Art).ToArray()));
                l.Schliessen(bericht);

                // Closing keeps it running in the tray while autostart is on; switched off, the
                // entry goes and the choice is marked.
                l.Auf(() => l.Fenster.Close());
                // Hidden but not gone: Program.Fenster still refers to a window, so the program
                // keeps running.
                l.Bis(() => !l.Fenster.Visible && Program.Fenster != null);
                // Brings the window back from the tray so the menu can be used again.
                l.Auf(() => l.Fenster.AusInfobereichZeigen());
                l.Menue("Extras", "Optionen …");
                var aus = l.Offen<EinstellungenDialog>(d =>
                {
                    SchnellFenster.Privat<CheckBox>(d, "_autostart").Checked = false;
                    TresorLauf.Knopf(d, "Speichern").PerformClick();
                });
                l.Bis(() => aus.IsDisposed);
                // Autostart.An false means the Run entry was removed; Abgeschaltet must be true.
                Assert.False(Autostart.An);
                Assert.True(Autostart.Abgeschaltet);
                l.Beenden();
                // Starts again with the arguments of the autostart command: everything after its
                // first space-separated token, which is passed as the argument list.
                l.Starten(Autostart.Befehl.Split(' ').Skip(1).ToArray());
                // Started this way, the window must be marked as started hidden, must be locked
                // and must stay invisible.
                Assert.True(l.Auf(() => l.Fenster.VerborgenGestartet && l.Fenster.IstGesperrt && !l.Fenster.Visible));
                l.Beenden();
            }
            // The fake browser folder lies outside the child's HOME, so Kind's clean-up does not
            // remove it.
            Directory.Delete(ordner, true);
        }
    
        [Fact]
        public void J45DunkelUndSchriftgroesseBleibenGemerkt() { Kind(nameof(J45)); }

        /// <summary>Clicks the item under the gear of the menu bar.</summary>
        private static void Zahnrad(TresorLauf l, params string[] pfad)
        {
            // The gear button and its menus are reached through Los. Each text in pfad goes one
            // level deeper, so a two-text path clicks a submenu item; First throws and fails the
            // test if a text is missing.
            l.Los(() =>
            {
                ToolStripDropDownItem punkt = l.Feld<ToolStripDropDownButton>("_zahnrad");
                foreach (string text in pfad)
                    punkt = punkt.DropDownItems.OfType<ToolStripMenuItem>().First(p => p.Text == text);
                punkt.PerformClick();
            });
        }

        /// <summary>
        /// J45 scenario, run in the child process: the dark design and a font size are chosen, the
        /// size is changed by keys, and both must come back after a simulated restart.
        /// </summary>
        private static void J45()
        {
            using (var l = new TresorLauf().Starten())
            {
                Zahnrad(l, "Dunkles Design");
                Zahnrad(l, "Schriftgröße", "130 %");
                // Waits until the 130 % picked from the menu has taken effect before the keys
                // change it further.
                l.Bis(() => Lesehilfe.Prozent == 130);
                // Ctrl+Minus, Ctrl+0 and Ctrl+Plus as the key filter hands them on.
                foreach (Keys taste in new[] { Keys.OemMinus, Keys.D0, Keys.Oemplus })
                    Assert.True(l.Auf(() => Lesehilfe.VerarbeiteTaste(Keys.Control | taste)));
                // VerarbeiteTaste returned true for each of the three combinations. The stored
                // size is now 115, not the 130 picked from the menu, so the key changes are stored
                // as well.
                Einstellungen gemerkt = Einstellungen.Laden();
                Assert.True(gemerkt.Dunkel);
                Assert.Equal(115, gemerkt.Schriftgroesse);

                // A new process starts light at 100 %: the look is put back without being stored.
                l.Beenden();
                // Unsubscribes the handlers that store look and font changes, up to ten times in
                // case they were added more than once; removing a handler that is not subscribed
                // does nothing. Without this, the reset below would be written to the file.
                for (int i = 0; i < 10; i++)
                {
                    Farbschema.Geaendert -= Oberflaeche.DesignMerken;
                    Lesehilfe.Geaendert -= Oberflaeche.SchriftMerken;
                }
                // Back to light at 100 %, in memory only, the way a new process starts.
                Farbschema.Dunkel = false;
                Lesehilfe.Setze(100);
                Oberflaeche.Einstellungen = Einstellungen.Laden();
                l.Starten();
                // The dark back colour of the window shows the design was applied to the window,
                // not only remembered in Farbschema.
                Assert.True(l.Auf(() => Farbschema.Dunkel && Lesehilfe.Prozent == 115 && l.Fenster.BackColor.GetBrightness() < 0.5f));
                l.Beenden();
            }
        }

        [Fact]
        public void J46HilfeAmAbschnittNutzungsbedingungenUndUeber()
        {
            // The expected help page: one fixed file under the temp folder, which the opens below
            // rewrite, as the content checks show.
            string hilfe = Path.Combine(Path.GetTempPath(), "WelraNo", "hilfe.html");
            using (var l = new TresorLauf().Entsperrt())
            {
                l.Menue("Hilfe", "Hilfe");
                // The first open has no location.replace jump and carries the light class.
                Assert.Equal(hilfe, Geoeffnet(1));
                Assert.DoesNotContain("location.replace", File.ReadAllText(hilfe));
                Assert.Contains("<html lang=\"de\" class=\"hell\">", File.ReadAllText(hilfe));

                // F1 in a dialog opens the page at the dialog's section.
                l.Menue("Extras", "Optionen …");
                // F1 is fed through reflection into the non-public ProcessCmdKey of the Dialog
                // base class, with an empty Message alongside the key.
                var d = l.Offen<EinstellungenDialog>(f => typeof(Dialog).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(f, new object[] { new Message(), Keys.F1 }));
                // The same file is handed over again, this time holding a script that jumps to the
                // einstellungen section.
                Assert.Equal(hilfe, Geoeffnet(2));
                Assert.Contains("<script>location.replace('#einstellungen');</script>", File.ReadAllText(hilfe));
                l.Schliessen(d);

                // No LICENSE.txt lies beside the program here: the homepage.
                l.Menue("Hilfe", "Nutzungsbedingungen");
                Assert.Equal(Oberflaeche.HomepageUrl, Geoeffnet(3));

                l.Menue("Hilfe", "Über WelraNo");
                var ueber = l.Offen<UeberDialog>(f =>
                {
                    Assert.Contains(TresorLauf.Alle(f), c => c.Text == "Version " + Oberflaeche.Version);
                    TresorLauf.Verweis(f, "www.werkzeugseite.example");
                });
                Assert.Equal("https://www.werkzeugseite.example", Geoeffnet(4));
                l.Schliessen(ueber);

                // Without an opener on this machine: the message about default apps.
                Oberflaeche.Starter = Starter;
                l.Menue("Hilfe", "Hilfe");
                // With the original opener back, the failed open ends in a message box; Antworten
                // answers it with OK and returns its text.
                Assert.StartsWith("Die Hilfe ließ sich nicht öffnen.", l.Antworten("OK"));
            }
        }

        [Fact]
        public void J48NeueVersionAusDerVersionsdateiOeffnetNurDieEigeneSeite()
        {
            // The version check is pointed at a local HttpListener on a free address, so the test
            // decides which version and product page the program is told about.
            string adresse = SchnellServer.FreieAdresse();
            // Read by the handler on every request; the loop below sets it before each start, so
            // each run is told a different product page.
            string seite = null;
            var server = new HttpListener();
            server.Prefixes.Add(adresse);
            server.Start();
            server.BeginGetContext(Antworten, null);
            // The handler re-arms BeginGetContext first, so later requests are also served. It
            // then answers every request with JSON giving version 99.0 and the current product
            // page.
            void Antworten(IAsyncResult r)
            {
                HttpListenerContext c;
                // After server.Close, the pending EndGetContext throws ObjectDisposedException or
                // HttpListenerException, and the handler just returns.
                try { c = server.EndGetContext(r); } catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException) { return; }
                server.BeginGetContext(Antworten, null);
                byte[] inhalt = System.Text.Encoding.UTF8.GetBytes("{\"version\": \"99.0\", \"produktseite\": \"" + seite + "\"}");
                c.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
                c.Response.Close();
            }
            string vorher = Oberflaeche.VersionsAdresse;
            // The old address is kept and restored in finally, because VersionsAdresse is shared
            // by all tests.
            Oberflaeche.VersionsAdresse = adresse + "welrano-version.json";
            try
            {
                // One product page on the maker's own domain and one elsewhere; only the first may
                // be opened.
                foreach (string produktseite in new[] { "https://hersteller.example/welrano", "https://anderswo.example/welrano" })
                {
                    seite = produktseite;
                    using (var l = new TresorLauf().Starten())
                    {
                        // Waits for the notice to appear; the program fetches the version file on
                        // its own after starting.
                        l.Bis(() => l.Feld<ToolStripStatusLabel>("_neueVersion").Visible);
                        Assert.Equal("Neue Version 99.0 herunterladen", l.Auf(() => l.Feld<ToolStripStatusLabel>("_neueVersion").Text));
                        l.Auf(() => l.Feld<ToolStripStatusLabel>("_neueVersion").PerformClick());
                        // The maker's page goes to the opener. The other page is not opened, and
                        // the status only names the maker's site.
                        if (produktseite.Contains("hersteller")) Assert.Equal(produktseite, Geoeffnet(1));
                        else Assert.Equal("Die neue Version findest du auf www.hersteller.example.", l.Status);
                    }
                }
                // Across both runs, exactly one target reached the opener, so the foreign page was
                // never handed on.
                Assert.Single(_geoeffnet);
            }
            finally
            {
                Oberflaeche.VersionsAdresse = vorher;
                // Closing the listener ends the pending accept, which the handler above absorbs.
                server.Close();
            }
        }

        [Fact]
        public void J49OrdnerDerBrowserErweiterungUeberDenOeffner()
        {
            // The folder the program looks for beside its base directory. It is missing at first,
            // hence the first message.
            string ordner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Browser-Erweiterung");
            using (var l = new TresorLauf().Entsperrt())
            {
                l.Menue("Extras", "Browser-Erweiterung …");
                l.Bis(() => l.Status.StartsWith("Der Ordner der Browser-Erweiterung fehlt."));
                // Created only now and removed in finally, so later runs start without it again.
                Directory.CreateDirectory(ordner);
                try
                {
                    l.Menue("Extras", "Browser-Erweiterung …");
                    Assert.Equal(ordner, Geoeffnet(1));
                    l.Bis(() => l.Status.StartsWith("Ordner der Browser-Erweiterung geöffnet."));

                    // Without an opener on this machine: the message, and no word of an opened folder.
                    Oberflaeche.Starter = Starter;
                    // The status is cleared first, so an empty status after the failure shows that
                    // no success message was written.
                    l.Auf(() => l.Feld<ToolStripStatusLabel>("_status").Text = "");
                    l.Menue("Extras", "Browser-Erweiterung …");
                    Assert.StartsWith("Der Ordner der Browser-Erweiterung ließ sich nicht öffnen.", l.Antworten("OK"));
                    Assert.Equal("", l.Status);
                }
                finally { Directory.Delete(ordner); }
            }
        }
    }
}
