using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>J1: the start behind the licence check (Program.Starten), each with a fresh settings folder.</summary>
    [Collection("Programmfenster")]
    public sealed class StartTests : IDisposable
    {
        private readonly string _ordner = Path.Combine(Path.GetTempPath(), "welrano-start-" + Guid.NewGuid().ToString("N"));
        private int _ergebnis = -1;
        private Thread _oberflaeche;

        public StartTests()
        {
            Directory.CreateDirectory(_ordner);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_ordner, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_ordner, "daten"));
            GeraeteEinstellungen.Pfad = Path.Combine(_ordner, "daten", "geraet.json");
            Schnellentsperren.Ordner = Path.Combine(_ordner, "daten");
            Protokoll.Ordner = Path.Combine(_ordner, "protokoll");
            HauptFenster.KanalName = "WelraNo.Test." + Guid.NewGuid().ToString("N");
            Oberflaeche.Einstellungen = Einstellungen.Laden();
        }

        private void Starten(params string[] args)
        {
            _oberflaeche = new Thread(() =>
            {
                // Mono posts every WinForms continuation to one static control, made on the
                // process's first UI thread: point it at this thread.
                var ziel = new Control();
                ziel.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.SetValue(null, ziel);
                _ergebnis = Program.Starten(args);
            }) { IsBackground = true };
            _oberflaeche.SetApartmentState(ApartmentState.STA);
            _oberflaeche.Start();
        }

        private static T Warten<T>(Func<T> was) where T : Control
        {
            T gefunden = null;
            Assert.True(SpinWait.SpinUntil(() => (gefunden = was()) != null && gefunden.IsHandleCreated, 30000));
            return gefunden;
        }

        [Fact]
        public void OhneTresorKommtDerAssistentUndAbbrechenEndetDenStart()
        {
            Starten();
            EinrichtungsAssistent assistent = Warten(() => Application.OpenForms.OfType<EinrichtungsAssistent>().FirstOrDefault());
            Assert.True((bool)assistent.Invoke(new Func<bool>(() => assistent.Visible)));
            assistent.Invoke(new Action(assistent.Close));
            Assert.True(_oberflaeche.Join(30000));
            Assert.Equal(0, _ergebnis);
            Assert.Null(Program.Fenster);
            Assert.Null(Oberflaeche.Einstellungen.TresorPfad);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MitTresorKommtDerSperrbildschirmImInfobereichVerborgen(bool infobereich)
        {
            string pfad = Path.Combine(_ordner, "t.kdbx");
            using (var pw = GeschuetzterWert.AusText("Haus-Baum-Kerze-42"))
                TresorVerwaltung.Anlegen(pfad, "Privat", pw, WelraNo.Tests.Kern.Hilfen.Kdf()).Tresor.Dispose();
            Oberflaeche.Einstellungen.TresorPfad = pfad;

            Starten(infobereich ? new[] { "--infobereich" } : new string[0]);
            HauptFenster fenster = Warten(() => Program.Fenster);
            fenster.Invoke(new Action(() =>
            {
                Assert.True(fenster.IstGesperrt);
                Assert.Equal(!infobereich, fenster.Visible);
                Assert.Equal(infobereich, fenster.VerborgenGestartet);
                Assert.NotNull(fenster.Infobereich);
                fenster.Beenden();
            }));
            Assert.True(_oberflaeche.Join(30000));
            Assert.Equal(0, _ergebnis);
        }

        public void Dispose()
        {
            HauptFenster.KanalName = null;
            Protokoll.Ordner = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Oberflaeche.Einstellungen = Einstellungen.Laden();
            Directory.Delete(_ordner, true);
        }
    }
}
