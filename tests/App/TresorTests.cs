/*
 * Drives the vault jobs in the started program: licence registration, the setup wizard and
 * recovery with the emergency sheet, opening an existing file, unlocking, locking, closing to the
 * tray, changing the master password and renewing the sheet. Each test builds a TresorLauf,
 * optionally seeded through fuellen, and either starts it locked (Starten) or unlocked
 * (Entsperrt). It then acts through menus, private controls reached with Privat, and message boxes
 * answered with Antworten. It checks the saved result by reopening the file through Gespeichert or
 * TresorVerwaltung. Neues and Drucken are shared steps, and the one changed static is restored in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;
using static WelraNo.Tests.App.SchnellFenster;

namespace WelraNo.Tests.App
{
    /// <summary>J2-J4, J6-J11: the vault jobs in the program started behind the licence check.</summary>
    [Collection("Programmfenster")]
    public class TresorTests
    {
        /// <summary>
        /// Both boxes get the same text, so the fields' repeat check passes.
        /// </summary>
        private static void Neues(HauptpasswortFelder felder, string passwort)
        {
            Privat<TextBox>(felder, "_neu").Text = passwort;
            Privat<TextBox>(felder, "_wiederholung").Text = passwort;
        }

        /// <summary>J2: Hilfe → Lizenz registrieren asks for the e-mail and ends in the failure message.</summary>
        [Fact]
        public void LizenzRegistrierenEndetInDerFehlermeldung()
        {
            using (var l = new TresorLauf().Starten())
            {
                l.Menue("Hilfe", "Lizenz registrieren …");
                // The registration form is found by its title; its first TextBox takes the e-mail,
                // and AcceptButton submits it.
                l.Offen<Form>(f =>
                {
                    TresorLauf.Alle(f).OfType<TextBox>().First().Text = "anna@example.org";
                    f.AcceptButton.PerformClick();
                }, f => f.Text == "Lizenzregistrierung");
                Assert.StartsWith("Die Registrierung ist fehlgeschlagen.", l.Antworten("OK"));
                // After the failed registration the trial-period label must stay hidden.
                Assert.False(l.Auf(() => l.Feld<ToolStripStatusLabel>("_probezeit").Visible));
            }
        }

        /// <summary>
        /// J3 and J7: the wizard creates the vault with a suggested passphrase and shows 24 words;
        /// the main window opens unlocked. Locked, the words and a new master password open it.
        /// </summary>
        [Fact]
        public void AssistentLegtTresorAnUndDasNotfallblattOeffnetIhn()
        {
            using (var l = new TresorLauf(tresor: false).Starten())
            {
                EinrichtungsAssistent a = l.Offen<EinrichtungsAssistent>(w =>
                {
                    // The path has no extension; the J4 test shows the wizard adds one, since
                    // there the bare name collides with the existing vault file.
                    Privat<TextBox>(w, "_pfad").Text = Path.Combine(l.Ordner, "t");
                    Privat<Button>(w, "_weiter").PerformClick();
                    var felder = Privat<HauptpasswortFelder>(w, "_hauptpasswort");
                    TresorLauf.Knopf(felder, "Passphrase vorschlagen").PerformClick();
                    // The suggested passphrase lands in _neu; copying it into _wiederholung makes
                    // the two match.
                    Privat<TextBox>(felder, "_wiederholung").Text = Privat<TextBox>(felder, "_neu").Text;
                    Privat<Button>(w, "_weiter").PerformClick();
                });
                // Polls for up to 60000 ms until the wizard shows the Notfallblatt page with
                // Weiter enabled.
                TresorLauf.Warten(() => TresorLauf.Auf(a, () =>
                    Privat<object>(a, "_aktuell").ToString() == "Notfallblatt" && Privat<Button>(a, "_weiter").Enabled), 60000);
                string woerter = null;
                TresorLauf.Auf(a, () =>
                {
                    // The words are read from their labels before leaving the page, because later
                    // steps need them.
                    woerter = string.Join(" ", Privat<Label[]>(a, "_wortFelder").Select(w => w.Text));
                    Privat<Button>(a, "_weiter").PerformClick();
                    // Weiter is refused until the box confirming the sheet is kept is checked.
                    Assert.StartsWith("Setz zuerst den Haken", Privat<Label>(a, "_verwahrtMeldung").Text);
                    Privat<CheckBox>(a, "_verwahrt").Checked = true;
                    Privat<Button>(a, "_weiter").PerformClick();
                    // Two more Weiter clicks take the wizard to its end.
                    Privat<Button>(a, "_weiter").PerformClick();
                    // Auf needs a value to return, hence the 0.
                    return 0;
                });
                Assert.Equal(24, WiederherstellungDialog.Woerter(woerter).Length);
                l.FensterDa();
                Assert.False(l.Auf(() => l.Fenster.IstGesperrt));
                // Creating the vault writes the vault file and a ".notfall" file beside it.
                Assert.True(File.Exists(l.Pfad) && File.Exists(l.Pfad + ".notfall"));
                Assert.Equal(l.Pfad, Einstellungen.Laden().TresorPfad);

                l.Menue("Datei", "Sperren");
                l.Bis(() => l.Fenster.IstGesperrt);
                // Los clicks the link without waiting, because it opens a modal dialog that Offen
                // handles next.
                l.Los(() => TresorLauf.Verweis(l.Fenster, "Hauptpasswort vergessen?"));
                l.Offen<WiederherstellungDialog>(d =>
                {
                    // Skip(1) drops the first word, leaving 23 of 24, which the dialog refuses
                    // with the count.
                    Privat<TextBox>(d, "_eingabe").Text = string.Join(" ", WiederherstellungDialog.Woerter(woerter).Skip(1));
                    Privat<Button>(d, "_oeffnen").PerformClick();
                    Assert.Equal("Es sind 23 von 24 Wörtern. Tippe alle Wörter vom Notfallblatt ein.", Privat<Label>(d, "_meldung").Text);
                    Privat<TextBox>(d, "_eingabe").Text = woerter;
                    Neues(Privat<HauptpasswortFelder>(d, "_neu"), "Neues-Haus-am-See-2030");
                    Privat<Button>(d, "_oeffnen").PerformClick();
                });
                l.Bis(() => !l.Fenster.IstGesperrt);
                Assert.Equal("Neues Hauptpasswort gespeichert. Dein Notfallblatt bleibt gültig.", l.Status);
                // Opening with the new password proves it was saved; the vault is disposed right
                // away.
                l.Gespeichert("Neues-Haus-am-See-2030").Dispose();
            }
        }

        /// <summary>J4: the wizard with an existing file ends at the lock screen of that file.</summary>
        [Fact]
        public void AssistentMitVorhandenerDateiZeigtDenSperrbildschirm()
        {
            using (var l = new TresorLauf())
            {
                // Clearing the stored path makes the start show the wizard even though the vault
                // file exists.
                Oberflaeche.Einstellungen.TresorPfad = null;
                l.Starten();
                // A new vault is never put over an existing file.
                EinrichtungsAssistent w = l.Offen<EinrichtungsAssistent>(a =>
                {
                    // Without its extension, the path plus the wizard's own extension hits the
                    // existing file, which the wizard refuses.
                    Privat<TextBox>(a, "_pfad").Text = Path.ChangeExtension(l.Pfad, null);
                    Privat<Button>(a, "_weiter").PerformClick();
                    Assert.StartsWith("Dort liegt schon eine Datei.", Privat<Label>(a, "_pfadMeldung").Text);
                });
                TresorLauf.Los(w, () => TresorLauf.Verweis(w, "Ich habe schon einen Tresor"));
                // The open dialog is found by its title; its first empty ComboBox takes the path,
                // and "Open" confirms it.
                l.Offen<Form>(d =>
                {
                    TresorLauf.Alle(d).OfType<ComboBox>().First(k => k.Text == "").Text = l.Pfad;
                    TresorLauf.Knopf(d, "Open").PerformClick();
                }, d => d.Text == "Vorhandenen Tresor öffnen");
                l.FensterDa();
                Assert.True(l.Auf(() => l.Fenster.IstGesperrt && l.Fenster.Visible));
                Assert.Equal(l.Pfad, Einstellungen.Laden().TresorPfad);
            }
        }

        /// <summary>J6: empty field hint, wrong password message (recorded as such), right password opens the list.</summary>
        [Fact]
        public void EntsperrenLeerFalschRichtig()
        {
            // The vault is seeded with one login titled "Bank" for the list check below.
            using (var l = new TresorLauf(fuellen: t => t.NeuerEintrag(EintragsArt.Anmeldung).SetzeFeld("Title", "Bank")).Starten())
            {
                string meldung = l.Auf(() => { l.Feld<Button>("_entsperren").PerformClick(); return l.Feld<Label>("_sperrMeldung").Text; });
                Assert.Equal("Gib dein Hauptpasswort ein.", meldung);
                l.Auf(() => { l.Feld<TextBox>("_passwortFeld").Text = "Falsches-Passwort-1"; l.Feld<Button>("_entsperren").PerformClick(); });
                // Waits until the failed attempt has been recorded, then expects exactly that one
                // record, marked unsuccessful with the reason "falsch".
                l.Bis(() => AnmeldeverlaufSpeicher.Ablage.Alle().Count > 0);
                Assert.Equal("Das Hauptpasswort ist falsch.", l.Auf(() => l.Feld<Label>("_sperrMeldung").Text));
                Assert.True(l.Fenster.IstGesperrt);
                var falsch = AnmeldeverlaufSpeicher.Ablage.Alle().Single();
                Assert.Equal(Tuple.Create(false, "falsch"), Tuple.Create(falsch.Erfolg, falsch.Grund));

                l.Auf(() => { l.Feld<TextBox>("_passwortFeld").Text = TresorLauf.Passwort; l.Feld<Button>("_entsperren").PerformClick(); });
                l.Bis(() => !l.Fenster.IstGesperrt);
                // The list shows the seeded entry, and the status counts it in the singular.
                Assert.Equal("Bank", l.Auf(() => l.Feld<Eintragsliste>("_liste").Items[0].Text));
                Assert.Equal("1 Eintrag", l.Auf(() => l.Feld<ToolStripStatusLabel>("_anzahl").Text));
            }
        }

        /// <summary>J8: lock by the menu, the tray and the idle watcher.</summary>
        [Fact]
        public void SperrenPerMenueInfobereichUndLeerlauf()
        {
            using (var l = new TresorLauf().Entsperrt())
            {
                l.Menue("Datei", "Sperren");
                l.Bis(() => l.Fenster.IstGesperrt);
                l.Entsperren();
                // The tray's Sperren item locks at once, so the next check needs no waiting.
                l.Auf(() => l.Fenster.Infobereich.Menue.Items.Cast<ToolStripItem>().First(p => p.Text == "Sperren").PerformClick());
                Assert.True(l.Fenster.IstGesperrt);

                l.Entsperren();
                // The watcher is taken from the window's private _sperre field.
                SperrWaechter waechter = l.Feld<SperrWaechter>("_sperre");
                // The setting counts in minutes; the watcher's own time, so the test need not wait one.
                waechter.SperreNach = TimeSpan.FromSeconds(1);
                l.Bis(() => l.Fenster.IstGesperrt);
            }
        }

        /// <summary>
        /// J9: with autostart on, closing hides to the tray and the tray shows it again; an unsaved
        /// change is asked about at Datei → Beenden, and Ja ends the program.
        /// </summary>
        [Fact]
        public void SchliessenLegtInDenInfobereichUndUngespeichertesWirdErfragt()
        {
            // The static is saved and put back in finally so the override does not leak into other
            // tests.
            Func<bool> vorher = HauptFenster.SchliessenLegtAb;
            // Autostart on: the Run entry itself is J47's.
            HauptFenster.SchliessenLegtAb = () => true;
            try
            {
                using (var l = new TresorLauf(fuellen: t => t.NeuerEintrag(EintragsArt.Anmeldung).SetzeFeld("Title", "Bank")).Entsperrt())
                {
                    // With SchliessenLegtAb returning true, Close hides the window to the tray and
                    // the program keeps running.
                    l.Auf(() => l.Fenster.Close());
                    Assert.False(l.Auf(() => l.Fenster.Visible));
                    Assert.StartsWith("WelraNo läuft im Infobereich weiter.", l.Fenster.Infobereich.LetzteSprechblase);
                    l.Auf(() => l.Fenster.Infobereich.Menue.Items.Cast<ToolStripItem>().First(p => p.Text == "Öffnen").PerformClick());
                    Assert.True(l.Auf(() => l.Fenster.Visible && !l.Fenster.IstGesperrt));

                    // Saving fails while the backup's place is taken by a folder.
                    File.Delete(l.Pfad + ".bak");
                    // A folder at the backup path makes the next save fail.
                    Directory.CreateDirectory(l.Pfad + ".bak");
                    // Marking a favourite changes the vault and triggers a save, which fails; the
                    // warning is dismissed with Abbrechen.
                    l.Menue("Bearbeiten", "Als Favorit markieren");
                    Assert.StartsWith("Deine letzte Änderung ist nicht gespeichert.", l.Antworten("Abbrechen"));
                    l.Menue("Datei", "Beenden");
                    // Nein keeps the program running with the window shown.
                    Assert.Equal("Die letzte Änderung ist nicht gespeichert. Trotzdem beenden?", l.Antworten("Nein"));
                    Assert.True(l.Auf(() => l.Fenster.Visible));
                    l.Menue("Datei", "Beenden");
                    l.Antworten("Ja");
                    l.Beendet();
                    Assert.Equal(0, l.Ergebnis);
                    // The file still has Favorit false, because the change was never saved.
                    using (Tresor t = l.Gespeichert()) Assert.False(t.Eintraege().Single().Favorit);
                }
            }
            finally { HauptFenster.SchliessenLegtAb = vorher; }
        }

        /// <summary>J10: Datei → Hauptpasswort ändern checks the old one; afterwards only the new one opens the vault.</summary>
        [Fact]
        public void HauptpasswortAendern()
        {
            using (var l = new TresorLauf().Entsperrt())
            {
                l.Menue("Datei", "Hauptpasswort ändern …");
                l.Offen<HauptpasswortAendernDialog>(d =>
                {
                    Privat<TextBox>(d, "_bisher").Text = "Falsches-Passwort-1";
                    Neues(Privat<HauptpasswortFelder>(d, "_neu"), "Neues-Haus-am-See-2030");
                    Privat<Button>(d, "_aendern").PerformClick();
                    // A wrong old password keeps the dialog open with its message.
                    Assert.Equal("Das bisherige Hauptpasswort stimmt nicht.", Privat<Label>(d, "_meldung").Text);
                    Privat<TextBox>(d, "_bisher").Text = TresorLauf.Passwort;
                    Neues(Privat<HauptpasswortFelder>(d, "_neu"), "Neues-Haus-am-See-2030");
                    Privat<Button>(d, "_aendern").PerformClick();
                });
                l.Bis(() => l.Status.StartsWith("Neues Hauptpasswort"));
                Assert.Equal("Neues Hauptpasswort gilt ab sofort. Dein Notfallblatt bleibt gültig.", l.Status);
                // The old password no longer opens the saved file.
                Assert.Throws<KdbxFehler>(() => l.Gespeichert());
                l.Menue("Datei", "Sperren");
                l.Entsperren("Neues-Haus-am-See-2030");
                // The old sheet words still open the vault; Array.Clear wipes the key bytes it
                // returns.
                using (Tresor t = TresorVerwaltung.MitNotfallblattOeffnen(l.Pfad, l.Woerter, out byte[] k)) Array.Clear(k, 0, k.Length);
            }
        }

        /// <summary>
        /// J11: printing the emergency sheet asks for the master password and ends, with no printer
        /// here, in its message; a new sheet replaces the words, and only the new ones open the vault.
        /// </summary>
        [Fact]
        public void NotfallblattDruckenUndErneuern()
        {
            using (var l = new TresorLauf().Entsperrt())
            {
                l.Menue("Datei", "Notfallblatt drucken …");
                Drucken(l);
                // The sheet file's bytes are kept to prove below that renewing rewrites it.
                byte[] vorher = File.ReadAllBytes(l.Pfad + ".notfall");

                l.Menue("Datei", "Neues Notfallblatt erstellen …");
                // Ja confirms generating the new words, and the master password is then confirmed
                // again in Drucken.
                Assert.StartsWith("Neue 24 Wörter erzeugen?", l.Antworten("Ja"));
                Drucken(l);
                l.Bis(() => l.Status.StartsWith("Neues Notfallblatt"));
                Assert.Equal("Neues Notfallblatt gilt, ist aber noch nicht gedruckt. Drucke es über Datei → Notfallblatt drucken.", l.Status);
                Assert.NotEqual(vorher, File.ReadAllBytes(l.Pfad + ".notfall"));
                // The old words now fail to open the vault.
                Assert.Throws<KdbxFehler>(() => TresorVerwaltung.MitNotfallblattOeffnen(l.Pfad, l.Woerter, out _));
                string[] neu;
                using (Tresor t = l.Gespeichert()) neu = TresorVerwaltung.NotfallWoerter(t);
                Assert.NotEqual(l.Woerter, neu);
                // The new words, read from the saved vault, open it.
                TresorVerwaltung.MitNotfallblattOeffnen(l.Pfad, neu, out _).Dispose();
            }
        }

        /// <summary>Confirms the master password, picks the (only) printer and reads the failure.</summary>
        private static void Drucken(TresorLauf l)
        {
            // The correct password is given at once, so the print step follows.
            l.Offen<HauptpasswortBestaetigenDialog>(d =>
            {
                Privat<TextBox>(d, "_passwort").Text = TresorLauf.Passwort;
                Privat<Button>(d, "_weiter").PerformClick();
            });
            // The print dialog is found by its title "Print"; OK starts printing, which ends in
            // the failure message.
            l.Offen<Form>(d => TresorLauf.Knopf(d, "OK").PerformClick(), d => d.Text == "Print");
            Assert.StartsWith("Das Drucken hat nicht geklappt.", l.Antworten("OK"));
        }
    }
}
