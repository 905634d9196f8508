using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelraNo.App;
using WelraNo.Browser;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>The main window is process-wide state (channel name, clock): these tests run alone.</summary>
    [CollectionDefinition("Programmfenster", DisableParallelization = true)]
    public class ProgrammfensterSammlung { }

    /// <summary>
    /// The running program as the bridge meets it: a main window started hidden in the tray
    /// (as with --infobereich) by <see cref="TresorLauf"/>, locked, over a vault with one login, with
    /// a fresh settings folder, its channel on the bridge's name. Frage does what the bridge does.
    /// </summary>
    public sealed class BrowserFenster : IDisposable
    {
        internal const string Passwort = SchnellFenster.Passwort;
        internal static readonly string Erweiterung = "chrome-extension://" + BrowserVerbindung.EntwicklungKennung + "/";

        internal string Kennung;
        /// <summary>Added to the window's clock, to step over the brakes' windows.</summary>
        internal TimeSpan Versatz;
        private readonly TresorLauf _lauf;
        internal string Pfad { get { return _lauf.Pfad; } }
        internal HauptFenster Fenster { get { return _lauf.Fenster; } }

        public BrowserFenster()
        {
            HauptFenster.BrowserUhr = () => DateTime.UtcNow + Versatz;
            _lauf = new TresorLauf(fuellen: t => Kennung = WelraNo.Tests.Kern.Hilfen.Anmeldung(t, "Bank", "anna", "geheim!", "https://bank.example").Kennung);
            // The bridge's own name for this account, so that the bridge process reaches the channel too.
            HauptFenster.KanalName = WelraNo.Bruecke.Weiterleitung.PipeName();
            _lauf.Starten("--infobereich");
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
            _lauf.Dispose();
            HauptFenster.BrowserUhr = () => DateTime.UtcNow;
        }
    }
}
