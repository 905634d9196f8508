using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraNo.App;
using WelraNo.Browser;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>The main window is process-wide state (channel name, clock): these tests run alone.</summary>
    [CollectionDefinition("Programmfenster", DisableParallelization = true)]
    public class ProgrammfensterSammlung { }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts every await of every window to one control of
    /// the process, made on the first UI thread; a UI thread of these tests calls this before its
    /// first window so that the control is its own.
    /// </summary>
    internal static class FensterKontext
    {
        internal static void Einrichten() { SchnellFenster.KontextHierher(); }
    }

    /// <summary>
    /// The running program as the bridge meets it: a main window started hidden in the tray
    /// (as with --infobereich) on its own UI thread, locked, over a vault with one login, with a
    /// fresh settings folder, its channel on a name of its own. Frage does what the bridge does.
    /// </summary>
    public sealed class BrowserFenster : IDisposable
    {
        internal const string Passwort = "Haus-Baum-Kerze-42";
        internal static readonly string Erweiterung = "chrome-extension://" + BrowserVerbindung.EntwicklungKennung + "/";

        internal readonly string Ordner = Path.Combine(Path.GetTempPath(), "welrano-browser-" + Guid.NewGuid().ToString("N"));
        internal readonly string Pfad;
        internal readonly string Kennung;
        internal HauptFenster Fenster;
        /// <summary>Added to the window's clock, to step over the brakes' windows.</summary>
        internal TimeSpan Versatz;
        private readonly Thread _oberflaeche;

        public BrowserFenster()
        {
            Directory.CreateDirectory(Ordner);
            // Mono reads these for ApplicationData and LocalApplicationData on every call; the paths
            // the program keeps may have been taken before.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Ordner, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Ordner, "daten"));
            GeraeteEinstellungen.Pfad = Path.Combine(Ordner, "daten", "geraet.json");
            Schnellentsperren.Ordner = Path.Combine(Ordner, "daten");
            AnmeldeverlaufSpeicher.Pfad = Path.Combine(Ordner, "daten", "anmeldeverlauf.dat");
            KontoSpeicher.Pfad = Path.Combine(Ordner, "config", "konto.dat");

            Pfad = Path.Combine(Ordner, "t.kdbx");
            using (var pw = GeschuetzterWert.AusText(Passwort))
            {
                var neu = TresorVerwaltung.Anlegen(Pfad, "Privat", pw, WelraNo.Tests.Kern.Hilfen.Kdf());
                Kennung = WelraNo.Tests.Kern.Hilfen.Anmeldung(neu.Tresor, "Bank", "anna", "geheim!", "https://bank.example").Kennung;
                TresorDatei.Speichern(Pfad, neu.Tresor, neu.Schluessel);
                neu.Tresor.Dispose();
            }

            HauptFenster.KanalName = "WelraNo.Test." + Guid.NewGuid().ToString("N");
            HauptFenster.BrowserUhr = () => DateTime.UtcNow + Versatz;
            var bereit = new ManualResetEventSlim();
            _oberflaeche = new Thread(() =>
            {
                FensterKontext.Einrichten();
                Fenster = new HauptFenster(Pfad);
                // Creates the handle, and with it the channel.
                Fenster.VerborgenGestartet = true;
                bereit.Set();
                Application.Run(Fenster);
            });
            _oberflaeche.SetApartmentState(ApartmentState.STA);
            _oberflaeche.Start();
            bereit.Wait();
        }

        /// <summary>One request as the bridge relays it: the origin stamped, one frame each way.</summary>
        internal JObject Frage(string json, string herkunft = null)
        {
            JObject anfrage = JObject.Parse(json);
            anfrage["herkunft"] = herkunft ?? Erweiterung;
            using (var leitung = new NamedPipeClientStream(".", HauptFenster.KanalName, PipeDirection.InOut,
                PipeOptions.None, TokenImpersonationLevel.Identification))
            {
                leitung.Connect(1500);
                Nachrichtenrahmen.Schreiben(leitung, Encoding.UTF8.GetBytes(anfrage.ToString(Formatting.None)));
                // Under Mono a connect succeeds before the server takes it: a channel that serves no
                // one fails here instead of hanging.
                var lesen = System.Threading.Tasks.Task.Run(() => Nachrichtenrahmen.Lesen(leitung, Nachrichtenrahmen.AntwortHoechstLaenge));
                Assert.True(lesen.Wait(TimeSpan.FromSeconds(30)), "Keine Antwort auf " + json);
                return JObject.Parse(Encoding.UTF8.GetString(lesen.Result));
            }
        }

        internal void Entsperren()
        {
            Assert.True((bool)Frage("{'art':'entsperren','weg':'hauptpasswort','passwort':'" + Passwort + "'}")["entsperrt"]);
        }

        internal void Sperren()
        {
            Assert.False((bool)Frage("{'art':'sperren'}")["entsperrt"]);
        }

        public void Dispose()
        {
            Fenster.Invoke(new Action(() =>
            {
                Fenster.Dispose();
                Application.ExitThread();
            }));
            _oberflaeche.Join();
            HauptFenster.KanalName = null;
            HauptFenster.BrowserUhr = () => DateTime.UtcNow;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(Ordner, true);
        }
    }
}
