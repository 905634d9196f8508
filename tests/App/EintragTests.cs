/*
 * Exercises the entry jobs in the unlocked program window: creating entries of each kind, editing
 * with history, deleting through the bin, duplicates and favourites, search and sort, copying with
 * clipboard clearing, opening web pages, the generator and one-time codes. Each test fills a vault
 * through TresorLauf and drives menus and dialogs. It then waits with BisGespeichert until the
 * saved file holds the expected state, and reopens it with Gespeichert for closer checks. The
 * helpers here create login entries whose password is derived from the title, and read list titles
 * and the clipboard through l.Auf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Sicherheit;
using WelraNo.Tresore;
using Xunit;
using static WelraNo.Tests.App.SchnellFenster;

namespace WelraNo.Tests.App
{
    /// <summary>J12-J21: the entry jobs in the program started behind the licence check.</summary>
    [Collection("Programmfenster")]
    public class EintragTests
    {
        /// <summary>
        /// A complete otpauth URI with a Base32 key; TotpKopierenErsetzenEntfernen parses it as the
        /// entry's stored one-time code.
        /// </summary>
        private const string Otp = "otpauth://totp/Bank:anna?secret=JBFHX9CSUMMI2IFV";

        /// <summary>
        /// Creates a login entry whose password is Geheim- followed by the title, which
        /// DuplizierenUndFavorit checks as Geheim-Bank; Notes is set even when it is empty.
        /// </summary>
        private static Eintrag Anmeldung(Tresor t, string titel, string benutzer, string webseite = "", string notizen = "")
        {
            Eintrag e = WelraNo.Tests.Kern.Hilfen.Anmeldung(t, titel, benutzer, "Geheim-" + titel, webseite);
            e.SetzeFeld("Notes", notizen);
            return e;
        }

        private static string[] Titel(TresorLauf l)
        {
            // Titles in the order the list shows them, so assertions on them also cover filtering
            // and sorting.
            return l.Auf(() => l.Feld<Eintragsliste>("_liste").Items.Cast<ListViewItem>().Select(z => z.Text).ToArray());
        }

        /// <summary>
        /// An empty clipboard reads as an empty string, which the clearing checks rely on.
        /// </summary>
        private static string Ablage(TresorLauf l) { return l.Auf(() => Clipboard.GetText()); }

        /// <summary>J12: Datei → Neuer Eintrag for each kind; saving without a title is refused.</summary>
        [Fact]
        public void EintragJederArtAnlegenMitTitelPflicht()
        {
            // One telling field per kind. The menu text for the kind later becomes the title too,
            // so each entry can be found by its kind.
            var felder = new Dictionary<string, string[]>
            {
                { "Anmeldung", new[] { "UserName", "anna" } },
                { "Sichere Notiz", new[] { "Notes", "Tresorcode 4711" } },
                { "Zahlungskarte", new[] { "Kartennummer", "4111111111111111" } },
                { "Adresse/Identität", new[] { "Ort", "Bremen" } },
            };
            using (var l = new TresorLauf().Entsperrt())
            {
                foreach (var art in felder)
                {
                    l.Menue("Datei", "Neuer Eintrag", art.Key);
                    l.Offen<EintragDialog>(d =>
                    {
                        // The first Accept has a field but no title, so the dialog stays open and
                        // shows the title message.
                        d.FeldFuerTest(art.Value[0]).Text = art.Value[1];
                        d.AcceptButton.PerformClick();
                        Assert.Equal("Gib dem Eintrag einen Titel, damit du ihn wiederfindest.", Privat<Label>(d, "_meldung").Text);
                        // Spaces around the title: the list must then show the bare kind name, so
                        // the title is trimmed before saving.
                        d.FeldFuerTest("Title").Text = "  " + art.Key + " ";
                        d.AcceptButton.PerformClick();
                    });
                    l.Bis(() => Titel(l).Contains(art.Key));
                }
                // The hint about the first saved entry is still shown after all four.
                Assert.Equal("Erster Eintrag gespeichert. So geht es mit allen weiteren.", l.Auf(() => l.Feld<Label>("_erfolgText").Text));
                l.BisGespeichert(t => t.Eintraege().Count() == 4);
                using (Tresor t = l.Gespeichert())
                {
                    // Each title is mapped back to the kind it was created as; Sichere Notiz
                    // becomes Notiz and Adresse/Identität becomes Identitaet.
                    Assert.Equal(new[] { EintragsArt.Anmeldung, EintragsArt.Notiz, EintragsArt.Zahlungskarte, EintragsArt.Identitaet },
                        felder.Keys.Select(k => t.Eintraege().Single(e => e.Titel == k).Art).ToArray());
                    // Note text and card number are protected fields read with LiesGeschuetzt,
                    // while Ort is a plain field read with LiesFeld.
                    Assert.Equal("Tresorcode 4711", t.Eintraege().Single(e => e.Art == EintragsArt.Notiz).LiesGeschuetzt("Notes").AlsText());
                    Assert.Equal("4111111111111111", t.Eintraege().Single(e => e.Art == EintragsArt.Zahlungskarte).LiesGeschuetzt("Kartennummer").AlsText());
                    Assert.Equal("Bremen", t.Eintraege().Single(e => e.Art == EintragsArt.Identitaet).LiesFeld("Ort"));
                }
            }
        }

        /// <summary>J13 and J14: editing keeps the former state in the history; the history restores it.</summary>
        [Fact]
        public void AendernLegtVerlaufAnUndVerlaufStelltWiederHer()
        {
            using (var l = new TresorLauf(fuellen: t => Anmeldung(t, "Bank", "anna")).Entsperrt())
            {
                l.Menue("Bearbeiten", "Ändern …");
                l.Offen<EintragDialog>(d =>
                {
                    d.FeldFuerTest("UserName").Text = "bert";
                    d.AcceptButton.PerformClick();
                });
                // Waits for the saved file, not only the window, to hold the new user before the
                // history is read.
                l.BisGespeichert(t => t.Eintraege().Single().Benutzer == "bert");
                using (Tresor t = l.Gespeichert())
                {
                    Eintrag e = t.Eintraege().Single();
                    // One history item, holding the state before the edit.
                    Assert.Equal(new[] { "anna" }, e.Verlauf.Select(v => v.Benutzer));
                }

                l.Menue("Bearbeiten", "Verlauf …");
                l.Offen<VerlaufDialog>(d =>
                {
                    Assert.Equal(1, d.Anzahl);
                    // Restores the only history item, the one with anna.
                    Privat<Button>(d, "_wiederherstellen").PerformClick();
                });
                l.BisGespeichert(t => t.Eintraege().Single().Benutzer == "anna");
                using (Tresor t = l.Gespeichert())
                {
                    Eintrag e = t.Eintraege().Single();
                    Assert.Equal("anna", e.Benutzer);
                    // Restoring keeps the history: the replaced state with bert is added after
                    // anna, which gives two items.
                    Assert.Equal(new[] { "anna", "bert" }, e.Verlauf.Select(v => v.Benutzer));
                }
            }
        }

        /// <summary>
        /// J15: delete to the bin (asked), undo, restore from the bin, delete for good (asked),
        /// empty the bin (asked); the file follows each step.
        /// </summary>
        [Fact]
        public void LoeschenRueckgaengigPapierkorb()
        {
            using (var l = new TresorLauf(fuellen: t => { Anmeldung(t, "A", "a"); Anmeldung(t, "B", "b"); Anmeldung(t, "C", "c"); }).Entsperrt())
            {
                l.Waehle("A");
                l.Menue("Bearbeiten", "Löschen");
                // A single deletion names the title in the question, and afterwards in the status
                // line.
                Assert.Equal("„A“ löschen? Der Eintrag wandert in den Papierkorb des Tresors.", l.Antworten("Ja"));
                l.Bis(() => l.Status == "„A“ in den Papierkorb gelegt.");
                // The undo link in the status bar reverses the deletion without asking.
                l.Auf(() => l.Feld<ToolStripStatusLabel>("_rueckgaengig").PerformClick());
                l.Bis(() => l.Status == "„A“ zurückgeholt.");
                Assert.Equal(new[] { "A", "B", "C" }, Titel(l));

                // With two entries selected, the question takes the plural form with the count.
                l.Waehle("A", "B");
                l.Menue("Bearbeiten", "Löschen");
                Assert.StartsWith("2 Einträge löschen?", l.Antworten("Ja"));
                l.Bis(() => Titel(l).SequenceEqual(new[] { "C" }));
                l.Menue("Ansicht", "Papierkorb");
                // The bin view lists both deleted entries.
                l.Bis(() => Titel(l).Length == 2);
                l.Waehle("A");
                l.Menue("Bearbeiten", "Wiederherstellen");
                l.Bis(() => l.Status == "„A“ wiederhergestellt.");
                l.Waehle("B");
                l.Menue("Bearbeiten", "Endgültig löschen …");
                Assert.StartsWith("„B“ endgültig löschen?", l.Antworten("Ja"));
                // After A is restored and B is deleted for good, the bin is empty and A and C
                // remain in the file.
                l.BisGespeichert(t => t.AnzahlPapierkorb() == 0 && t.Eintraege().Count() == 2);

                l.Menue("Ansicht", "Alle Einträge");
                l.Waehle("C");
                l.Menue("Bearbeiten", "Löschen");
                l.Antworten("Ja");
                // After C goes to the bin, only A remains listed.
                l.Bis(() => Titel(l).SequenceEqual(new[] { "A" }));
                l.Menue("Ansicht", "Papierkorb");
                l.Menue("Bearbeiten", "Papierkorb leeren …");
                // The question counts the entries that will go: C alone here, hence the singular.
                Assert.StartsWith("Papierkorb leeren? Ein Eintrag wird endgültig gelöscht.", l.Antworten("Ja"));
                l.Bis(() => l.Status == "Papierkorb geleert.");
                // The file ends with an empty bin and A as its only entry.
                l.BisGespeichert(t => t.AnzahlPapierkorb() == 0 && t.Eintraege().Single().Titel == "A");
            }
        }

        /// <summary>J16: duplicate an entry; mark it as a favourite, see it under Favoriten, unmark it.</summary>
        [Fact]
        public void DuplizierenUndFavorit()
        {
            using (var l = new TresorLauf(fuellen: t => Anmeldung(t, "Bank", "anna")).Entsperrt())
            {
                l.Menue("Bearbeiten", "Duplizieren");
                // The copy gets (Kopie) added to its title and, as the following checks show, is
                // the entry the next command acts on.
                l.Bis(() => l.Status == "„Bank (Kopie)“ angelegt.");
                l.Menue("Bearbeiten", "Als Favorit markieren");
                l.BisGespeichert(t => t.Eintraege().Any(e => e.Favorit));
                l.Menue("Ansicht", "Favoriten");
                // Only the copy is a favourite; the original Bank was never marked.
                Assert.Equal(new[] { "Bank (Kopie)" }, Titel(l));
                using (Tresor t = l.Gespeichert())
                {
                    Eintrag kopie = t.Eintraege().Single(e => e.Titel == "Bank (Kopie)");
                    Assert.True(kopie.Favorit);
                    Assert.Equal("anna", kopie.Benutzer);
                    // The copy carries the original's user and protected password, not empty
                    // fields.
                    Assert.Equal("Geheim-Bank", kopie.LiesGeschuetzt("Password").AlsText());
                }
                l.Menue("Bearbeiten", "Favorit entfernen");
                // With no favourite left the view falls back to all entries.
                l.Bis(() => Titel(l).Length == 2);
                l.BisGespeichert(t => !t.Eintraege().Any(e => e.Favorit));
            }
        }

        /// <summary>J17: search (title, notes), filter by kind, sort by the menu and the column; the order is saved.</summary>
        [Fact]
        public void SuchenFilternSortieren()
        {
            using (var l = new TresorLauf(fuellen: t =>
            {
                Anmeldung(t, "Bank", "zora", "bank.example");
                Anmeldung(t, "Arbeit", "anna", notizen: "Projekt Rabe");
                t.NeuerEintrag(EintragsArt.Zahlungskarte).SetzeFeld("Title", "Visa");
            }).Entsperrt())
            {
                // The search ignores case and also looks in notes: rabe finds Arbeit through its
                // note Projekt Rabe.
                l.Auf(() => l.Feld<TextBox>("_suche").Text = "rabe");
                Assert.Equal(new[] { "Arbeit" }, Titel(l));
                // The count shows the matches against all entries of the vault.
                Assert.Equal("1 von 3 Einträgen", l.Auf(() => l.Feld<ToolStripStatusLabel>("_anzahl").Text));
                // BANK matches the title and ZORA the user of the same entry, so the words need
                // not stand together in one field.
                l.Auf(() => l.Feld<TextBox>("_suche").Text = "BANK ZORA");
                Assert.Equal(new[] { "Bank" }, Titel(l));
                l.Auf(() => l.Feld<TextBox>("_suche").Text = "");
                // The search is cleared first, so the kind filter alone decides the list.
                l.Menue("Ansicht", "Nur Zahlungskarten");
                Assert.Equal(new[] { "Visa" }, Titel(l));
                l.Menue("Ansicht", "Alle Einträge");
                Assert.Equal(new[] { "Arbeit", "Bank", "Visa" }, Titel(l));

                l.Menue("Ansicht", "Sortieren nach", "Benutzer");
                // Sorted by user: Visa has no user and comes first, then anna, then zora.
                Assert.Equal(new[] { "Visa", "Arbeit", "Bank" }, Titel(l));
                // The chosen column, index 1, is written to the settings file at once.
                Assert.Equal(1, Einstellungen.Laden().SortierSpalte);
                // A click on the same column header turns the order round.
                l.Auf(() => l.Feld<Eintragsliste>("_liste").GetType().GetMethod("OnColumnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(l.Feld<Eintragsliste>("_liste"), new object[] { new ColumnClickEventArgs(1) }));
                // OnColumnClick is not public, so it was raised through reflection for column 1,
                // the column already sorted by; this second click reverses the list.
                Assert.Equal(new[] { "Bank", "Arbeit", "Visa" }, Titel(l));
                // The reversed direction is stored as well.
                Assert.True(Einstellungen.Laden().SortierAbsteigend);
            }
        }

        /// <summary>
        /// J18: copy the user, a field and the password; the clipboard is cleared after the holding
        /// time, but only while it still holds the copied value, and at once on locking.
        /// </summary>
        [Fact]
        public void KopierenUndZwischenablageLeeren()
        {
            using (var l = new TresorLauf(fuellen: t => Anmeldung(t, "Bank", "anna", notizen: "Kunde 42")).Entsperrt())
            {
                l.Menue("Bearbeiten", "Benutzer kopieren");
                // Copying the user names a 20-second holding time in the status.
                Assert.Equal("anna", Ablage(l));
                Assert.Equal("Benutzer kopiert. Die Zwischenablage wird in 20 Sekunden geleert.", l.Status);
                l.Menue("Bearbeiten", "Feld kopieren", "Notizen");
                Assert.Equal("Kunde 42", Ablage(l));

                // Shortens the holding time for copies made from now on to one second, so the
                // clearing can be waited for.
                l.Feld<Zwischenablage>("_zwischenablage").NeueHaltezeit = TimeSpan.FromSeconds(1);
                l.Menue("Bearbeiten", "Passwort kopieren");
                Assert.Equal("Passwort kopiert. Die Zwischenablage wird in 20 Sekunden geleert.", l.Status);
                // Once the holding time is over, the clipboard is empty.
                l.Bis(() => Clipboard.GetText() == "");
                l.Menue("Bearbeiten", "Benutzer kopieren");
                // Text from elsewhere replaces the copied user. After a two-second sleep, longer
                // than the holding time, it must still be there, because clearing happens only
                // while the clipboard holds the copied value.
                l.Auf(() => Clipboard.SetText("von woanders"));
                System.Threading.Thread.Sleep(2000);
                Assert.Equal("von woanders", Ablage(l));
                // Locking clears a copied value at once.
                l.Feld<Zwischenablage>("_zwischenablage").NeueHaltezeit = TimeSpan.FromMinutes(1);
                l.Menue("Bearbeiten", "Benutzer kopieren");
                Assert.Equal("anna", Ablage(l));
                l.Menue("Datei", "Sperren");
                l.Bis(() => l.Fenster.IstGesperrt);
                Assert.Equal("", Ablage(l));
            }
        }

        /// <summary>J19: Webseite öffnen hands an http(s) address to the program's opener (https added); others are refused.</summary>
        [Fact]
        public void WebseiteOeffnenNurHttpUndHttps()
        {
            // A local recorder replaces the opener for this test only, and the previous opener is
            // put back in finally.
            var geoeffnet = new List<string>();
            Action<string> vorher = Oberflaeche.Starter;
            Oberflaeche.Starter = ziel => { lock (geoeffnet) geoeffnet.Add(ziel); };
            try
            {
                // Bank's address has no scheme; Datei's uses the file scheme.
                using (var l = new TresorLauf(fuellen: t => { Anmeldung(t, "Bank", "anna", "bank.example/login"); Anmeldung(t, "Datei", "x", "file:///etc/passwd"); }).Entsperrt())
                {
                    l.Waehle("Bank");
                    l.Menue("Bearbeiten", "Webseite öffnen");
                    l.Bis(() => { lock (geoeffnet) return geoeffnet.Count == 1; });
                    Assert.Equal("https://bank.example/login", geoeffnet[0]);
                    l.Waehle("Datei");
                    l.Menue("Bearbeiten", "Webseite öffnen");
                    Assert.Equal("Die Webseite ist keine http- oder https-Adresse und wird nicht geöffnet.", l.Status);
                    // The file address was refused, so the recorder still holds only the first
                    // target.
                    Assert.Single(geoeffnet);
                }
            }
            finally { Oberflaeche.Starter = vorher; }
        }

        /// <summary>J20: the generator in a new entry: no character group is refused, digits, then a passphrase of 8 words.</summary>
        [Fact]
        public void GeneratorSetztPasswortUndPassphrase()
        {
            using (var l = new TresorLauf().Entsperrt())
            {
                l.Menue("Datei", "Neuer Eintrag", "Anmeldung");
                // The entry gets its title at once; the generator is then opened from this dialog.
                EintragDialog d = l.Offen<EintragDialog>(x => x.FeldFuerTest("Title").Text = "Neu");
                // The click that opens the generator goes through Los on the entry dialog, because
                // it opens a further dialog that l.Offen then takes over.
                TresorLauf.Los(d, () => TresorLauf.Knopf(d, "Erzeugen …").PerformClick());
                l.Offen<GeneratorDialog>(g =>
                {
                    // With every group off, the strength label asks for a group instead of showing
                    // a rating.
                    foreach (string gruppe in new[] { "_gross", "_klein", "_ziffern", "_sonder" }) Privat<CheckBox>(g, gruppe).Checked = false;
                    Assert.Equal("Wähle mindestens eine Zeichengruppe.", Privat<Label>(g, "_staerke").Text);
                    TresorLauf.Knopf(g, "Übernehmen").PerformClick();
                    // Übernehmen is refused, so the dialog stays visible.
                    Assert.True(g.Visible);
                    Privat<CheckBox>(g, "_ziffern").Checked = true;
                    TresorLauf.Knopf(g, "Übernehmen").PerformClick();
                });
                // Without the easily confused 0 and 1.
                l.Bis(() => d.FeldFuerTest("Password").TextLength > 0);
                // The result has 20 characters, all from 2 to 9.
                Assert.Matches("^[2-9]{20}$", TresorLauf.Auf(d, () => d.FeldFuerTest("Password").Text));
                TresorLauf.Los(d, () => TresorLauf.Knopf(d, "Erzeugen …").PerformClick());
                l.Offen<GeneratorDialog>(g =>
                {
                    // Switching to words with a count of 8 produces a passphrase joined by
                    // hyphens.
                    Privat<RadioButton>(g, "_woerter").Checked = true;
                    Privat<NumericUpDown>(g, "_anzahl").Value = 8;
                    TresorLauf.Knopf(g, "Übernehmen").PerformClick();
                });
                l.Bis(() => d.FeldFuerTest("Password").Text.Contains("-"));
                string satz = TresorLauf.Auf(d, () => d.FeldFuerTest("Password").Text);
                Assert.Equal(8, satz.Split('-').Length);
                // Saving runs through TresorLauf.Auf with a dummy result of 0, because that call
                // returns a value.
                TresorLauf.Auf(d, () => { d.AcceptButton.PerformClick(); return 0; });
                // The stored password must equal the phrase shown in the dialog.
                l.BisGespeichert(t => t.Eintraege().Single().LiesGeschuetzt("Password").AlsText() == satz);
            }
        }

        /// <summary>
        /// J21: an entry's one-time code: copied from the list, shown live in the entry, a single
        /// code refused as key, replaced, removed (asked).
        /// </summary>
        [Fact]
        public void TotpKopierenErsetzenEntfernen()
        {
            // The same key gives the expected codes, computed apart from the program.
            Totp.TryParse(Otp, out Totp totp);
            // Both the code for now and the code for five seconds ago are accepted, so a time step
            // that ends during the test does not fail it.
            Func<Totp, string[]> codes = z => new[] { z.Code(DateTime.UtcNow), z.Code(DateTime.UtcNow.AddSeconds(-5)) };
            using (var l = new TresorLauf(fuellen: t => Anmeldung(t, "Bank", "anna").SetzeTotp(totp)).Entsperrt())
            {
                l.Menue("Bearbeiten", "TOTP-Code kopieren");
                Assert.StartsWith("TOTP-Code kopiert, noch ", l.Status);
                // The clipboard holds one of the expected codes for the stored key.
                Assert.Contains(Ablage(l), codes(totp));

                l.Menue("Bearbeiten", "Ändern …");
                EintragDialog d = l.Offen<EintragDialog>(x =>
                {
                    // The first seven characters of the live code, with spaces removed, must be
                    // one of the expected codes.
                    Assert.Contains(x.TotpCodeText.Substring(0, 7).Replace(" ", ""), codes(totp));
                    // A six-digit code is not a key: saving is refused with EinzelnerCodeText, and
                    // the dialog stays open for the next input.
                    x.TotpFeldFuerTest.Text = "123 456";
                    x.AcceptButton.PerformClick();
                    Assert.Equal(EintragDialog.EinzelnerCodeText, Privat<Label>(x, "_meldung").Text);
                    // A new otpauth key is typed in; the live code checked below must follow it
                    // before anything is saved.
                    x.TotpFeldFuerTest.Text = "otpauth://totp/Neu?secret=GEZDGNBVGY3TQOJQ";
                });
                Totp.TryParse("otpauth://totp/Neu?secret=GEZDGNBVGY3TQOJQ", out Totp neu);
                Assert.Contains(TresorLauf.Auf(d, () => d.TotpCodeText).Substring(0, 7).Replace(" ", ""), codes(neu));
                // The copy button copies the typed key's code, not the stored one's.
                TresorLauf.Auf(d, () => { Privat<Button>(d, "_totpKopieren").PerformClick(); return 0; });
                Assert.Contains(Ablage(l), codes(neu));
                TresorLauf.Auf(d, () => { d.AcceptButton.PerformClick(); return 0; });
                // The saved entry now holds the new key's Base32 secret.
                l.BisGespeichert(t => t.Eintraege().Single().LiesTotp().GeheimnisBase32 == "GEZDGNBVGY3TQOJQ");

                l.Menue("Bearbeiten", "Ändern …");
                d = l.Offen<EintragDialog>();
                // Los again, because the removal first asks a question in a modal message.
                TresorLauf.Los(d, () => d.TotpEntfernenFuerTest.PerformClick());
                Assert.StartsWith("Den Einmalcode (TOTP) aus diesem Eintrag entfernen?", l.Antworten("Ja"));
                // The answer is taken once the message's modal loop has returned.
                l.Bis(() => d.TotpCodeText == "wird beim Speichern entfernt");
                TresorLauf.Auf(d, () => { d.AcceptButton.PerformClick(); return 0; });
                // After saving, the entry has no TOTP field left at all.
                l.BisGespeichert(t => !t.Eintraege().Single().HatTotpFeld);
            }
        }
    }
}
