/*
 * Drives the running program's import and export dialogs end to end through the shared TresorLauf
 * harness, which walks menus, waits for modal dialogs and answers message boxes. Laden writes a
 * CSV file, opens an import item from the menu and reads the mapping grid and summary through
 * private-field access. The dialog stays open for the caller to click Übernehmen and check the
 * message and the file's removal. The export test first confirms the master password through
 * Bestaetigen, then sets the hidden save target by reflection in Speichern, and at the end
 * restarts the program on the exported copy. All tests share the "Programmfenster" collection, so
 * xUnit never runs them in parallel with the other window tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelraNo.App;
using WelraNo.Tresore;
using Xunit;

namespace WelraNo.Tests.App
{
    /// <summary>J24-J26: import, CSV export and KDBX copy in the running program.</summary>
    [Collection("Programmfenster")]
    public class ImportTests
    {
        /// <summary>Opens the import of that menu item, loads the file, gives the mapping rows and the summary.</summary>
        private static NortonImportDialog Laden(TresorLauf l, string punkt, string datei, string inhalt, out string[] zuordnung, out string gefunden)
        {
            // The file is written before the menu opens, so the dialog's Laden call below always
            // finds it; every call overwrites whatever an earlier case left at the same path.
            File.WriteAllText(datei, inhalt);
            // Every import item is expected to open a NortonImportDialog, as the Offen call below
            // shows; the item only differs in the punkt text passed in.
            l.Menue("Datei", "Importieren", punkt);
            // These locals are filled inside the lambda and copied to the out parameters
            // afterwards, because C# does not let a lambda assign out parameters.
            string[] zeilen = null;
            string text = null;
            // Offen waits for the dialog and runs the callback on it, then returns the dialog
            // still open so the caller can go on with it.
            var d = l.Offen<NortonImportDialog>(f =>
            {
                f.Laden(datei);
                // Each grid row becomes "column=target" from cells 0 and 2; cell 1 is not read.
                // The Chrome header "name", mapped to Titel, gives "name=Titel".
                zeilen = SchnellFenster.Privat<DataGridView>(f, "_zuordnung").Rows.Cast<DataGridViewRow>()
                    .Select(z => z.Cells[0].Value + "=" + z.Cells[2].Value).ToArray();
                text = SchnellFenster.Privat<Label>(f, "_zusammenfassung").Text;
            });
            // The captured values are only set once Offen has run the callback, so they are copied
            // here and not earlier.
            zuordnung = zeilen;
            gefunden = text;
            return d;
        }

        /// <summary>
        /// J24: each case is {menu item, file content, leading mapping rows joined by "|", summary
        /// text, entry count as the message words it}.
        /// </summary>
        [Fact]
        public void J24JedesFormatMitZuordnungUndZahlenDieDateiWeg()
        {
            using (var l = new TresorLauf().Entsperrt())
            {
                // The Norton content holds three sections, each opened by its own Element-Typ
                // header; one login, one card and two notes give the summary's counts and "4
                // Einträge".
                var faelle = new[]
                {
                    new[] { "Aus Norton …", "Element-Typ,Name,URL,Benutzername,Passwort\nAnmeldung,Bank,https://bank.example,anna,Pw-1\n"
                        + "Element-Typ,Name,Karteninhaber,Kartennummer,Ablaufmonat,Ablaufjahr,Prüfnummer\nKreditkarte,Visa,Anna,4111111111111111,12,2030,123\n"
                        + "Element-Typ,Name,Notizen\nNotiz,Tür,Code 4711\nNotiz,Garage,Code 0815\n",
                        "Element-Typ=nicht übernehmen|Name=Titel|URL=Webseite|Benutzername=Benutzer|Passwort=Passwort",
                        "Gefunden: 1 × Anmeldung, 1 × Zahlungskarte, 2 × Sichere Notiz.", "4 Einträge" },
                    new[] { "Aus Chrome / Edge …", "name,url,username,password,note\nMail,https://mail.example,anna,Pw-2,privat\n",
                        "name=Titel|url=Webseite|username=Benutzer|password=Passwort|note=Notizen", "Gefunden: 1 × Anmeldung.", "1 Eintrag" },
                    new[] { "Aus Firefox …", "url,username,password,httpRealm,formActionOrigin,guid,timeCreated,timeLastUsed,timePasswordChanged\n"
                        + "https://shop.example,anna,Pw-3,,,{1},1700000000000,1700000000000,1700000000000\n",
                        "url=Webseite|username=Benutzer|password=Passwort|httpRealm=nicht übernehmen|formActionOrigin=nicht übernehmen|guid=nicht übernehmen"
                        + "|timeCreated=Erstellt am|timeLastUsed=Zuletzt verwendet|timePasswordChanged=Geändert am", "Gefunden: 1 × Anmeldung.", "1 Eintrag" },
                    new[] { "Aus Bitwarden …", "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n"
                        + "Arbeit,1,login,Wiki,,,0,https://wiki.example,anna,Pw-4,\n",
                        "folder=Gruppe|favorite=Favorit|type=nicht übernehmen|name=Titel|notes=Notizen|fields=Zusatzfelder|reprompt=nicht übernehmen"
                        + "|login_uri=Webseite|login_username=Benutzer|login_password=Passwort|login_totp=Einmalcode (TOTP)", "Gefunden: 1 × Anmeldung.", "1 Eintrag" },
                    new[] { "Aus KeePass / KeePassXC …", "\"Group\",\"Title\",\"Username\",\"Password\",\"URL\",\"Notes\",\"TOTP\",\"Icon\",\"Last Modified\",\"Created\"\n"
                        + "\"Root/Privat\",\"Forum\",\"anna\",\"Pw-5\",\"https://forum.example\",\"\",\"\",\"0\",\"2024-01-02T03:04:05Z\",\"2024-01-02T03:04:05Z\"\n",
                        "Group=Gruppe|Title=Titel|Username=Benutzer|Password=Passwort|URL=Webseite|Notes=Notizen|TOTP=Einmalcode (TOTP)|Icon=nicht übernehmen"
                        + "|Last Modified=Geändert am|Created=Erstellt am", "Gefunden: 1 × Anmeldung.", "1 Eintrag" },
                };
                // Every case reuses export.csv; since a successful import deletes it (asserted
                // below), Laden writes it afresh each time.
                foreach (string[] fall in faelle)
                {
                    string datei = Path.Combine(l.Ordner, "export.csv");
                    var d = Laden(l, fall[0], datei, fall[1], out string[] zuordnung, out string gefunden);
                    // Only as many rows as the expectation has parts are compared, so rows after
                    // those are ignored; the Chrome case has five parts and so takes five rows.
                    Assert.Equal(fall[2], string.Join("|", zuordnung.Take(fall[2].Split('|').Length)));
                    Assert.Equal(fall[3], gefunden);
                    // Klick presses Übernehmen; Antworten then presses OK on the resulting message
                    // box and returns its text.
                    l.Klick(d, "_uebernehmen");
                    string meldung = l.Antworten("OK");
                    // The count is worded in singular or plural: "1 Eintrag" for the one-line
                    // files, "4 Einträge" for Norton.
                    Assert.StartsWith(fall[4] + " übernommen und gespeichert.", meldung);
                    Assert.Contains("Die CSV-Datei ist gelöscht.", meldung);
                    Assert.False(File.Exists(datei));
                }
                // Gespeichert opens the saved vault file, so these checks see only what was
                // written to disk.
                using (Tresor t = l.Gespeichert())
                {
                    // Eight titles from the five files: the Firefox file has no title column, and
                    // its entry shows up as "shop.example". OrderBy uses the culture-aware default
                    // comparer, which places that lower-case title between "Mail" and "Tür".
                    Assert.Equal(new[] { "Bank", "Forum", "Garage", "Mail", "shop.example", "Tür", "Visa", "Wiki" }, t.Eintraege().Select(e => e.Titel).OrderBy(x => x));
                    // The card row must keep its kind as a payment card, not become a login.
                    Assert.Equal(EintragsArt.Zahlungskarte, t.Eintraege().Single(e => e.Titel == "Visa").Art);
                }
            }
        }
    
        /// <summary>
        /// J24 second part: an unrecognised file, a wrong manual format, a column left out by hand,
        /// and a repeated import.
        /// </summary>
        [Fact]
        public void J24FormatPerHandZuordnungGeaendertDoppelteUebersprungen()
        {
            using (var l = new TresorLauf().Entsperrt())
            {
                // The content uses semicolons and headers that match no known format, so the
                // dialog cannot pick one.
                string datei = Path.Combine(l.Ordner, "x.csv");
                // Not to be recognised: the dialog asks for the format; a wrong one is named; cancelling keeps the file.
                var d = Laden(l, "Aus Firefox …", datei, "Titel;Adresse\nMail;https://mail.example\n", out _, out _);
                // The label is read anew on every call, so the same delegate shows the message
                // after each step.
                Func<string> meldung = () => SchnellFenster.Privat<Label>(d, "_meldung").Text;
                Assert.StartsWith("Das Format der Datei ist nicht zu erkennen. Wähle es oben aus", l.Auf(meldung));
                // Picking Chrome / Edge by hand makes the dialog check the columns against that
                // format, which names the mismatch instead of importing.
                l.Auf(() => d.GewaehltesFormat = WelraNo.Import.ImportFormat.ChromeEdge);
                Assert.Equal("Die Spalten der Datei passen nicht zu Chrome / Edge. Prüfe die Formatwahl.", l.Auf(meldung));
                // Closing without Übernehmen leaves the CSV in place; only a completed import
                // removes it.
                l.Schliessen(d);
                Assert.True(File.Exists(datei));

                // The notes column left out by hand; the same file a second time: nothing new, the file goes all the same.
                string inhalt = "name,url,username,password,note\nMail,https://mail.example,anna,Pw-2,privat\n";
                // The first pass adds the entry; the second finds the same entry already there and
                // adds nothing.
                for (int mal = 0; mal < 2; mal++)
                {
                    d = Laden(l, "Aus Chrome / Edge …", datei, inhalt, out _, out _);
                    // Row 4 is the fifth header, "note"; setting its target to "nicht übernehmen"
                    // drops the notes column for this import.
                    l.Auf(() => SchnellFenster.Privat<DataGridView>(d, "_zuordnung").Rows[4].Cells[2].Value = "nicht übernehmen");
                    l.Klick(d, "_uebernehmen");
                    Assert.StartsWith(mal == 0 ? "1 Eintrag übernommen und gespeichert." : "0 Einträge übernommen und gespeichert, 1 war schon da.", l.Antworten("OK"));
                    // The file is deleted on the second pass too, even though nothing new was
                    // taken over.
                    Assert.False(File.Exists(datei));
                }
                // Single proves the repeat added no entry; empty notes prove the "privat" cell was
                // skipped.
                using (Tresor t = l.Gespeichert())
                    Assert.Equal("", t.Eintraege().Single().Notizen);
            }
        }
    
        /// <summary>Confirms the master password in the dialog that the export asks with: first a wrong one, then the right one.</summary>
        private static void Bestaetigen(TresorLauf l)
        {
            // The wrong password must leave the dialog open with its message; the right one is
            // then typed but not yet submitted.
            l.Offen<HauptpasswortBestaetigenDialog>(d =>
            {
                SchnellFenster.Privat<TextBox>(d, "_passwort").Text = "falsch";
                SchnellFenster.Privat<Button>(d, "_weiter").PerformClick();
                Assert.Equal("Das Hauptpasswort stimmt nicht.", SchnellFenster.Privat<Label>(d, "_meldung").Text);
                SchnellFenster.Privat<TextBox>(d, "_passwort").Text = TresorLauf.Passwort;
            });
            // Offen finds the same still-open dialog, and Klick submits the correct password
            // through the harness so the export can go on.
            l.Klick(l.Offen<HauptpasswortBestaetigenDialog>(), "_weiter");
        }

        /// <summary>Sets the target the file dialog would give and clicks "Speichern unter …"; gives the dialog's message.</summary>
        private static string Speichern<T>(TresorLauf l, T d, string ziel) where T : Form
        {
            // ZielVorgabe is a non-public instance property looked up on T, so the test sets the
            // target directly and no file dialog appears.
            return l.Auf(() =>
            {
                typeof(T).GetProperty("ZielVorgabe", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(d, ziel);
                TresorLauf.Knopf(d, "Speichern unter …").PerformClick();
                // DialogResult OK means the dialog accepted the target, so null is returned; any
                // other result returns the error text from _meldung.
                return d.DialogResult == DialogResult.OK ? null : SchnellFenster.Privat<Label>(d, "_meldung").Text;
            });
        }

        /// <summary>
        /// J25/J26: CSV export and KDBX copy, each refusing the vault's own path and then saving,
        /// and the copy opening with its own password.
        /// </summary>
        [Fact]
        public void J25J26CsvExportUndKdbxKopieMitAnderemHauptpasswortDieSichWiederOeffnet()
        {
            // fuellen seeds the vault with one login, "Mail", whose fields the CSV checks below
            // look for.
            using (var l = new TresorLauf(fuellen: t => WelraNo.Tests.Kern.Hilfen.Anmeldung(t, "Mail", "anna", "Pw-2", "https://mail.example")).Entsperrt())
            {

                // J25: the vault's own name is refused; the CSV holds the entry in the KeePassXC columns.
                string csv = Path.Combine(l.Ordner, "export.csv");
                l.Menue("Datei", "Exportieren", "CSV-Datei …");
                Bestaetigen(l);
                var export = l.Offen<CsvExportDialog>();
                // Passing the open vault's own path as the target is refused with the
                // reserved-name message.
                Assert.StartsWith("Dieser Ziel-Name ist für Tresordateien reserviert.", Speichern(l, export, l.Pfad));
                Assert.Null(Speichern(l, export, csv));
                // The status is only checked after the dialog is disposed, so the save has
                // finished.
                l.Bis(() => export.IsDisposed);
                Assert.Equal("CSV-Datei gespeichert: " + csv, l.Status);
                var zeilen = WelraNo.Import.CsvDatei.Lesen(csv);
                // The first five header columns must be in the order Group, Title, Username,
                // Password, URL.
                Assert.Equal("Group,Title,Username,Password,URL", string.Join(",", zeilen[0].Take(5)));
                // Skip(1) leaves out the group cell whatever its value; the next four follow the
                // header order.
                Assert.Equal("Mail,anna,Pw-2,https://mail.example", string.Join(",", zeilen[1].Skip(1).Take(4)));

                // J26: the copy gets its own master password.
                string kopie = Path.Combine(l.Ordner, "kopie.kdbx");
                l.Menue("Datei", "Exportieren", "KDBX-Kopie speichern unter …");
                Bestaetigen(l);
                var kopieren = l.Offen<KdbxKopieDialog>(d =>
                {
                    // NeuesPasswortWaehlen turns on the new-password fields; the inner boxes are
                    // reached through the HauptpasswortFelder control, which is also named _neu.
                    d.NeuesPasswortWaehlen = true;
                    var felder = SchnellFenster.Privat<HauptpasswortFelder>(d, "_neu");
                    SchnellFenster.Privat<TextBox>(felder, "_neu").Text = "Tanne-Kiesel-Abend-62";
                    SchnellFenster.Privat<TextBox>(felder, "_wiederholung").Text = "Tanne-Kiesel-Abend-62";
                });
                // The vault path with ".bak" appended is refused as well, with the message that
                // this is the open vault itself.
                Assert.StartsWith("Das ist der geöffnete Tresor selbst.", Speichern(l, kopieren, l.Pfad + ".bak"));
                Assert.Null(Speichern(l, kopieren, kopie));
                l.Bis(() => kopieren.IsDisposed);
                Assert.Equal("Kopie gespeichert: " + kopie, l.Status);

                // Reopened in the program: the start with the copy's path, unlocked with its password.
                l.Beenden();
                Oberflaeche.Einstellungen.TresorPfad = kopie;
                // Unlocking with the copy's new password, not TresorLauf.Passwort, proves the copy
                // got its own master password.
                l.Entsperrt("Tanne-Kiesel-Abend-62");
                // List items carry their Eintrag in Tag; the copy's single entry must be "Mail".
                Assert.Equal("Mail", l.Auf(() => ((Eintrag)l.Feld<Eintragsliste>("_liste").Items[0].Tag).Titel));
                l.Beenden();
            }
        }
    }
}
