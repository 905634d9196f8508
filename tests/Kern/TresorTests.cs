/*
 * Runs the vault lifecycle against real files in a temporary folder. Anlegen writes the vault file
 * and a ".notfall" file beside it, and returns 24 emergency words, the vault and its key.
 * Speichern then leaves a ".bak" next to the file, and a key built from the same password opens it
 * again. The other tests check that a wrong password is reported as that specific error kind. They
 * also check that the emergency words still unwrap the key after a password change, and that
 * renewing the sheet makes the old words fail. Hilfen supplies the password buffers, the KDF
 * argument and the key built from a password text.
 */
using System.IO;
using System.Linq;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.Kern
{
    public class TresorTests
    {
        [Fact]
        public void AnlegenSpeichernUndWiederOeffnen()
        {
            using (var o = new Ordner())
            using (var pw = Hilfen.Text("Haus-Baum-Kerze-42"))
            {
                var pfad = o.Datei("t.kdbx");
                var neu = TresorVerwaltung.Anlegen(pfad, "Privat", pw, Hilfen.Kdf());
                Assert.Equal(24, neu.Woerter.Length);
                Assert.True(File.Exists(pfad + ".notfall"));
                Hilfen.Anmeldung(neu.Tresor, "Bank", "anna", "geheim!", "https://bank.example");
                TresorDatei.Speichern(pfad, neu.Tresor, neu.Schluessel);
                // Anlegen already wrote the file, so this save replaces an existing one, and the
                // test expects the ".bak" copy after it.
                Assert.True(File.Exists(pfad + ".bak"));

                // Oeffnen takes a key, not the password, so this only works if Hilfen.Schluessel
                // builds the same key from the text that Anlegen built.
                using (var t = TresorDatei.Oeffnen(pfad, Hilfen.Schluessel("Haus-Baum-Kerze-42")))
                {
                    Assert.Equal("Privat", t.Name);
                    var e = t.Eintraege().Single();
                    Assert.Equal("anna", e.Benutzer);
                    Assert.Equal("geheim!", Hilfen.Passwort(e));
                }
            }
        }

        [Fact]
        public void FalschesPasswortWirdAlsSolchesGemeldet()
        {
            using (var o = new Ordner())
            using (var pw = Hilfen.Text("richtig"))
            {
                var pfad = o.Datei("t.kdbx");
                // Only the file on disk is needed here, so the vault returned by Anlegen is
                // disposed at once.
                TresorVerwaltung.Anlegen(pfad, "t", pw, Hilfen.Kdf()).Tresor.Dispose();
                var f = Assert.Throws<KdbxFehler>(() => TresorDatei.Oeffnen(pfad, Hilfen.Schluessel("falsch")));
                // The error kind is what separates a wrong master password from any other failure
                // of Oeffnen.
                Assert.Equal(KdbxFehlerArt.FalschesHauptpasswort, f.Art);
            }
        }

        [Fact]
        public void NotfallblattOeffnetUndPasswortWechselBehaeltEs()
        {
            using (var o = new Ordner())
            using (var pw = Hilfen.Text("alt"))
            using (var neuPw = Hilfen.Text("neu"))
            {
                var pfad = o.Datei("t.kdbx");
                var neu = TresorVerwaltung.Anlegen(pfad, "t", pw, Hilfen.Kdf());
                byte[] schluessel;
                // The opened vault is disposed straight away; only the out key matters, and it
                // must equal the key Anlegen returned.
                using (TresorVerwaltung.MitNotfallblattOeffnen(pfad, neu.Woerter, out schluessel)) { }
                Assert.Equal(neu.Schluessel, schluessel);

                // HauptpasswortAendern rewrites the file under the new password and returns the
                // new key, so the old password's key is rejected afterwards.
                var neuerSchluessel = TresorVerwaltung.HauptpasswortAendern(pfad, neu.Tresor, neuPw);
                Assert.Equal(Hilfen.Schluessel("neu"), neuerSchluessel);
                Assert.Throws<KdbxFehler>(() => TresorDatei.Oeffnen(pfad, Hilfen.Schluessel("alt")));
                // The same words now unwrap the new key.
                using (TresorVerwaltung.MitNotfallblattOeffnen(pfad, neu.Woerter, out schluessel)) { }
                Assert.Equal(neuerSchluessel, schluessel);
            }
        }

        [Fact]
        public void NeuesNotfallblattErsetztDasAlteUndDiePruefungSiehtDieDatei()
        {
            using (var o = new Ordner())
            using (var pw = Hilfen.Text("pw"))
            {
                var pfad = o.Datei("t.kdbx");
                var neu = TresorVerwaltung.Anlegen(pfad, "t", pw, Hilfen.Kdf());
                using (var schluessel = GeschuetzterWert.AusBytes(neu.Schluessel))
                {
                    Assert.Equal(TresorPruefung.Notfallstand.Passt, TresorPruefung.Notfalldatei(pfad, neu.Tresor, schluessel));
                    // Renewing gives new words, which the vault then also returns through
                    // NotfallWoerter, and from then on the words from Anlegen are refused with
                    // NotfallblattPasstNicht.
                    var woerter = TresorVerwaltung.NotfallblattErneuern(pfad, neu.Tresor, neu.Schluessel);
                    Assert.Equal(woerter, TresorVerwaltung.NotfallWoerter(neu.Tresor));
                    byte[] k;
                    var f = Assert.Throws<KdbxFehler>(() => TresorVerwaltung.MitNotfallblattOeffnen(pfad, neu.Woerter, out k));
                    Assert.Equal(KdbxFehlerArt.NotfallblattPasstNicht, f.Art);
                    using (TresorVerwaltung.MitNotfallblattOeffnen(pfad, woerter, out k)) { }

                    // A key from another password gives PasstNicht and a deleted sidecar gives
                    // DateiFehlt, so Notfalldatei tells all three states apart.
                    using (var anderer = Hilfen.Text("anders"))
                    using (var andererSchluessel = GeschuetzterWert.AusBytes(Hilfen.Schluessel("anders")))
                        Assert.Equal(TresorPruefung.Notfallstand.PasstNicht, TresorPruefung.Notfalldatei(pfad, neu.Tresor, andererSchluessel));
                    File.Delete(pfad + ".notfall");
                    Assert.Equal(TresorPruefung.Notfallstand.DateiFehlt, TresorPruefung.Notfalldatei(pfad, neu.Tresor, schluessel));
                }
            }
        }
    }
}
