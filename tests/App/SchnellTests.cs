using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Sicherheit;
using Xunit;

namespace WelraNo.Tests.App
{
    [Collection("Programmfenster")]
    public class SchnellTests
    {
        /// <summary>J37: set up Windows Hello (stand-in), lock, unlock with it, remove it.</summary>
        [Fact]
        public void HelloEinrichtenEntsperrenEntfernen()
        {
            using (var f = new SchnellFenster())
            {
                Assert.Equal(EntsperrErgebnis.Offen, f.MitPasswort());
                Assert.Equal(DialogResult.OK, f.Einrichten(EntsperrWeg.Hello));
                string schluessel = Path.Combine(f.Ordner, "daten", "WindowsHello-Stellvertreter");
                Assert.Single(Directory.GetFiles(schluessel));
                f.Sperren();
                Assert.Equal(HelloErgebnis.Offen, f.Auf(() => f.Fenster.EntsperrenMitHello(IntPtr.Zero)));

                Schnellentsperren.WegEntfernen(EntsperrWeg.Hello);
                Assert.Equal(WegZustand.NichtEingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Hello, out _));
                f.Sperren();
                Assert.Equal(HelloErgebnis.NichtEingerichtet, f.Auf(() => f.Fenster.EntsperrenMitHello(IntPtr.Zero)));
                TresorLauf.Warten(() => Directory.GetFiles(schluessel).Length == 0, 5000);
                Assert.Empty(Directory.GetFiles(schluessel));
            }
        }

        /// <summary>A Hello key that Windows no longer holds removes the way, and is no failure.</summary>
        [Fact]
        public void HelloSchluesselFehlt()
        {
            using (var f = new SchnellFenster())
            {
                f.MitPasswort();
                Assert.Equal(DialogResult.OK, f.Einrichten(EntsperrWeg.Hello));
                f.Sperren();
                foreach (string datei in Directory.GetFiles(Path.Combine(f.Ordner, "daten", "WindowsHello-Stellvertreter"))) File.Delete(datei);
                Assert.Equal(HelloErgebnis.Ungueltig, f.Auf(() => f.Fenster.EntsperrenMitHello(IntPtr.Zero)));
                using (var s = Schnellentsperren.Laden())
                {
                    Assert.Null(s.Hello);
                    Assert.Equal(0, s.Fehlversuche);
                }
            }
        }

        private static readonly DateTime Anfang = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>Sets up the code way through the options' dialog; gives the app's secret.</summary>
        private static byte[] CodeEinrichten(SchnellFenster f)
        {
            byte[] geheimnis = null;
            CodeSchloss.Uhr = () => Anfang;
            Assert.Equal(DialogResult.OK, f.Einrichten(EntsperrWeg.Code, form =>
            {
                var dialog = (CodeEinrichtenDialog)form;
                Assert.True(dialog.HatQr);
                geheimnis = (byte[])dialog.EintragFuerTest.Geheimnis.Clone();
                dialog.Code = new Totp(geheimnis).Code(Anfang);
                dialog.Bestaetigen();
            }));
            return geheimnis;
        }

        /// <summary>Runs test on a window with the code way set up and locked; puts the clock back after.</summary>
        private static void MitCode(Action<SchnellFenster, Totp> test)
        {
            using (var f = new SchnellFenster())
            {
                try
                {
                    f.MitPasswort();
                    var totp = new Totp(CodeEinrichten(f));
                    f.Sperren();
                    test(f, totp);
                }
                finally { CodeSchloss.Uhr = () => DateTime.UtcNow; }
            }
        }

        /// <summary>J38: set up the code way, unlock with the current code; a used or wrong code is refused.</summary>
        [Fact]
        public void CodeEinrichtenUndEntsperren()
        {
            MitCode((f, totp) =>
            {
                Assert.Equal(CodeErgebnis.Falsch, f.Auf(() => f.Fenster.EntsperrenMitCode(totp.Code(Anfang))));
                Assert.Contains("schon benutzt", f.Meldung);
                CodeSchloss.Uhr = () => Anfang.AddSeconds(60);
                Assert.Equal(CodeErgebnis.Falsch, f.Auf(() => f.Fenster.EntsperrenMitCode("000000")));
                Assert.Equal(CodeErgebnis.Offen, f.Auf(() => f.Fenster.EntsperrenMitCode(totp.Code(Anfang.AddSeconds(60)))));
            });
        }

        /// <summary>
        /// J38 rules: after 5 failures only the master password opens, and it lifts that; a new
        /// master password makes every way invalid.
        /// </summary>
        [Fact]
        public void FuenfFehlversucheUndNeuesHauptpasswort()
        {
            MitCode((f, totp) =>
            {
                CodeSchloss.Uhr = () => Anfang.AddSeconds(120);
                string richtig = totp.Code(Anfang.AddSeconds(120));
                for (int i = 1; i < 5; i++)
                    Assert.Equal(CodeErgebnis.Falsch, f.Auf(() => f.Fenster.EntsperrenMitCode("000000")));
                Assert.Equal(CodeErgebnis.NurHauptpasswort, f.Auf(() => f.Fenster.EntsperrenMitCode("000000")));
                Assert.Equal(CodeErgebnis.NurHauptpasswort, f.Auf(() => f.Fenster.EntsperrenMitCode(richtig)));
                Assert.Equal(EntsperrErgebnis.Offen, f.MitPasswort());
                f.Sperren();
                Assert.Equal(CodeErgebnis.Offen, f.Auf(() => f.Fenster.EntsperrenMitCode(richtig)));

                Assert.True(f.Auf(() => f.Fenster.HauptpasswortSetzen(GeschuetzterWert.AusText("Neu-Fluss-Stein-9"),
                    GeschuetzterWert.AusText(SchnellFenster.Passwort))));
                Assert.Equal(WegZustand.NichtEingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Code, out _));
            });
        }

        /// <summary>
        /// The vault's password changed elsewhere (only the file here): the stored key no longer
        /// opens it, the code way is dropped and the hint says why.
        /// </summary>
        [Fact]
        public void GespeicherterSchluesselVeraltet()
        {
            MitCode((f, totp) =>
            {
                using (var t = WelraNo.Tresore.TresorDatei.Oeffnen(f.Pfad, WelraNo.Tests.Kern.Hilfen.Schluessel(SchnellFenster.Passwort)))
                using (var neu = GeschuetzterWert.AusText("Anders-Ufer-3"))
                    WelraNo.Tresore.TresorVerwaltung.HauptpasswortAendern(f.Pfad, t, neu);
                CodeSchloss.Uhr = () => Anfang.AddSeconds(60);
                Assert.Equal(CodeErgebnis.Veraltet, f.Auf(() => f.Fenster.EntsperrenMitCode(totp.Code(Anfang.AddSeconds(60)))));
                Assert.Contains("auf einem anderen Gerät geändert", f.Meldung);
                Assert.Equal(WegZustand.NichtEingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Code, out _));
            });
        }
    }
}
