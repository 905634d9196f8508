/*
 * Checks the first start: without a vault the setup wizard comes up, and closing it ends the
 * program with exit code 0 and no stored path. With a vault, the main window starts locked and is
 * hidden when "--infobereich" is passed.
 */
using WelraNo.App;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>J1: the start behind the licence check (Program.Starten), each with a fresh settings folder.</summary>
    [Collection("Programmfenster")]
    public sealed class StartTests
    {
        [Fact]
        public void OhneTresorKommtDerAssistentUndAbbrechenEndetDenStart()
        {
            using (var l = new TresorLauf(tresor: false).Starten())
            {
                // Closing the wizard cancels it, which ends the whole start.
                l.Offen<EinrichtungsAssistent>(a => a.Close());
                l.Beendet();
                Assert.Equal(0, l.Ergebnis);
                Assert.Null(Program.Fenster);
                // No path is stored, so the next start again shows the wizard.
                Assert.Null(Oberflaeche.Einstellungen.TresorPfad);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MitTresorKommtDerSperrbildschirmImInfobereichVerborgen(bool infobereich)
        {
            // The theory runs once without and once with the "--infobereich" argument.
            using (var l = new TresorLauf().Starten(infobereich ? new[] { "--infobereich" } : new string[0]))
            {
                l.Auf(() =>
                {
                    Assert.True(l.Fenster.IstGesperrt);
                    Assert.Equal(!infobereich, l.Fenster.Visible);
                    Assert.Equal(infobereich, l.Fenster.VerborgenGestartet);
                    Assert.NotNull(l.Fenster.Infobereich);
                    // Beenden is called inside Auf; Beendet then waits for the program to end.
                    l.Fenster.Beenden();
                });
                l.Beendet();
                Assert.Equal(0, l.Ergebnis);
            }
        }
    }
}
