/*
 * Tests phone-based unlocking against a local SchnellServer, which also starts phone processes,
 * with a SchnellFenster main window on a vault. Each test first creates a server account for the
 * vault path, sets up password unlocking and then the phone way. Pairing is checked on both sides:
 * locally through Schnellentsperren.Zustand and on the server through HandyFreigabe.Geraete. The
 * second test changes the static timeout HandyFreigabe.Hoechstens and resets it in finally,
 * because the value would otherwise carry over into later tests.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Freigabe;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>Phone approval against the server and phone stand-ins (out/stubs).</summary>
    [Collection("Programmfenster")]
    public class SchnellHandyTests
    {
        /// <summary>J39: pair this PC, list the paired PCs, unpair it; pair again and remove the setup.</summary>
        [Fact]
        public void KoppelnListeEntkoppeln()
        {
            using (var server = new SchnellServer())
            using (var f = new SchnellFenster())
            {
                // The account must exist before the phone way is set up; Wait blocks until the
                // server call is done.
                server.KontoFuer(f.Pfad).Wait();
                f.MitPasswort();
                Assert.Equal(WegZustand.NichtEingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Handy, out _));
                Assert.Equal(DialogResult.OK, f.Einrichten(EntsperrWeg.Handy));
                Assert.Equal(WegZustand.Eingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Handy, out _));
                // Assert.Single returns the only paired PC, which must carry this machine's own
                // id.
                FreigabePc pc = Assert.Single(HandyFreigabe.Geraete().Result);
                Assert.Equal(HandyFreigabe.EigeneKennung(), pc.Id);

                // Unpairing on the server also makes the local state fall back to not set up.
                HandyFreigabe.Entkoppeln(pc.Id).Wait();
                Assert.Empty(HandyFreigabe.Geraete().Result);
                Assert.Equal(WegZustand.NichtEingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Handy, out _));

                Assert.Equal(DialogResult.OK, f.Einrichten(EntsperrWeg.Handy));
                Schnellentsperren.WegEntfernen(EntsperrWeg.Handy);
                // EntfernenAbwarten waits for the server-side removal that WegEntfernen started,
                // so the list check below sees its result.
                HandyFreigabe.EntfernenAbwarten().Wait();
                Assert.Empty(HandyFreigabe.Geraete().Result);
                Assert.Equal(WegZustand.NichtEingerichtet, Schnellentsperren.Zustand(EntsperrWeg.Handy, out _));
            }
        }

        /// <summary>
        /// J40: the phone answers and the vault opens, with the same code on both sides; a refusal
        /// and a request nobody answers give their messages.
        /// </summary>
        [Fact]
        public void FreigabeAblehnungAblauf()
        {
            using (var server = new SchnellServer())
            using (var f = new SchnellFenster())
            {
                try
                {
                    server.KontoFuer(f.Pfad).Wait();
                    f.MitPasswort();
                    Assert.Equal(DialogResult.OK, f.Einrichten(EntsperrWeg.Handy));
                    f.Sperren();

                    string code = null;
                    Process handy = null;
                    // The callback gets the request info while the PC waits; it keeps the code and
                    // starts the phone process with false, and the vault opens.
                    Assert.Equal(HandyErgebnis.Offen, f.Auf(() => f.Fenster.EntsperrenMitHandy(default,
                        info => { code = info.Code; handy = server.Handy(false); })));
                    // ReadToEnd waits for the phone's output to finish; the code it printed must
                    // match the PC's, formatted by CodeAnzeige.
                    Assert.Contains("Code: " + FreigabeKrypto.CodeAnzeige(code), handy.StandardOutput.ReadToEnd());

                    f.Sperren();
                    // Started with true, the phone refuses, and the result is Abgelehnt with its
                    // message.
                    Assert.Equal(HandyErgebnis.Abgelehnt, f.Auf(() => f.Fenster.EntsperrenMitHandy(default,
                        info => handy = server.Handy(true))));
                    Assert.Contains("am Handy abgelehnt", f.Meldung);

                    // With the limit cut to 3 seconds and no phone started, the request runs out
                    // and gives Abgelaufen.
                    HandyFreigabe.Hoechstens = TimeSpan.FromSeconds(3);
                    Assert.Equal(HandyErgebnis.Abgelaufen, f.Auf(() => f.Fenster.EntsperrenMitHandy()));
                    Assert.Contains("nicht rechtzeitig", f.Meldung);
                }
                finally
                {
                    // Reset to 120 seconds even when an assertion fails, so later tests get that
                    // timeout.
                    HandyFreigabe.Hoechstens = TimeSpan.FromSeconds(120);
                }
            }
        }
    }
}
