/*
 * Two dialogs share this file, plus a plain holder of settable values with no behaviour of its
 * own. FassungenDialog fetches the server's list of older vault versions once the window is shown
 * and fills a single-select list. On save it downloads the chosen version, refuses target paths
 * that would hit an emergency file, the open vault or its backup, and writes the bytes off the UI
 * thread. A busy flag shared by loading and saving makes save clicks return early while either is
 * running. GeneratorDialog rebuilds its suggestion on every option change and on Load, and hands
 * the accepted text back as a protected value.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Abgleich = WelraNo.Abgleich;
using Sicherheit = WelraNo.Sicherheit;

namespace WelraNo.App
{
    /// <summary>
    /// Only auto-properties, so instances carry values set by callers and do nothing themselves.
    /// </summary>
    internal sealed class Befundhinweis
    {
        public string Text { get; set; }
        public string Fortschritt { get; set; }
        public bool Nacheinander { get; set; }
        public bool Erzeugen { get; set; }
        public string AenderungsAdresse { get; set; }
        public string HttpsAdresse { get; set; }
    }

    /// <summary>
    /// Die älteren Fassungen, die der Server aufhebt. Eine Liste mit Versionsnummer, Zeit
    /// und Gerät; die gewählte wird als .kdbx-Datei gespeichert.
    /// </summary>
    internal sealed class FassungenDialog : Dialog
    {
        /// <summary>
        /// Source of both the version list in Laden and the file bytes in SpeichernKlick.
        /// </summary>
        private readonly WelraNo.Abgleich.ServerVerbindung _verbindung;
        /// <summary>
        /// Folder of the open vault, or null when no vault path was given; Waehlen uses it as the
        /// save dialog's starting folder.
        /// </summary>
        private readonly string _ordner;
        // Der Tresor, der gerade im Fenster offen ist. Eine Fassung mit diesem Namen würde ihn
        // überschreiben.
        private readonly string _tresorPfad;
        /// <summary>
        /// MultiSelect is off, so SpeichernKlick can count on at most one selected row.
        /// </summary>
        private readonly System.Windows.Forms.ListView _liste = new System.Windows.Forms.ListView
        {
            View = System.Windows.Forms.View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, Width = 520, Height = 200,
            Margin = new Padding(0, 4, 0, 0),
        };
        private readonly Button _speichern;
        private Label _fussText;
        private readonly Label _meldung = Bau.Meldung();
        /// <summary>
        /// True while Laden or a download runs; SpeichernKlick returns at once while it is set, so
        /// a second click or Enter cannot start a parallel save.
        /// </summary>
        private bool _beschaeftigt;
        /// <summary>
        /// When set, it replaces the save file dialog: it receives the suggested file name and
        /// returns a target path, or null to cancel.
        /// </summary>
        internal Func<string, string> Zielpfad;

        public FassungenDialog(WelraNo.Abgleich.ServerVerbindung verbindung, string tresorPfad)
        {
            _verbindung = verbindung;
            _tresorPfad = tresorPfad;
            _ordner = string.IsNullOrEmpty(tresorPfad) ? null : System.IO.Path.GetDirectoryName(tresorPfad);
            Text = "Ältere Fassung holen";
            Hilfeabschnitt = "konto";

            _liste.Columns.Add("Version", 64);
            _liste.Columns.Add("Zeit", 140);
            _liste.Columns.Add("Gerät", 205);
            _liste.Columns.Add("Größe", 80, HorizontalAlignment.Right);
            SpaltenFuellen.Anbinden(_liste);
            Hinweise.SetToolTip(_liste, "Spalten: Version (Zähler des Servers), Zeit der Speicherung, "
                + "Gerät, das sie hochgeladen hat, Größe der verschlüsselten Datei.");

            FlowLayoutPanel basis = Bau.Spalte();
            Label einleitung = Bau.Text(
                "Der Server hebt ältere Fassungen deines Tresors auf. Wähle eine und speichere sie als Datei.",
                560);
            Hinweise.SetToolTip(einleitung, "Es gibt höchstens 30 Fassungen; die älteste fällt "
                + "beim Hochladen einer neuen weg.");
            basis.Controls.Add(einleitung);
            basis.Controls.Add(_liste);
            _fussText = Bau.Text(
                "Die Fassung ist mit dem Hauptpasswort verschlüsselt, das damals galt.\n"
                + "WelraNo öffnet sie über Datei → Öffnen, KeePassXC ebenfalls.", 640);
            Hinweise.SetToolTip(_fussText, "Hast du das Hauptpasswort seither geändert, brauchst "
                + "du für die Fassung das damalige.");
            basis.Controls.Add(_fussText);
            basis.Controls.Add(_meldung);
            Hinweise.SetToolTip(_meldung, "Was beim Laden oder Speichern passiert ist.");
            // The message stays hidden until it has text; the handler below shows it for any
            // non-empty text and hides it again when the text is set to empty.
            _meldung.Visible = false;
            _meldung.TextChanged += delegate { _meldung.Visible = _meldung.Text.Length > 0; };

            // The handler is async void, so exceptions that SpeichernKlick does not catch itself
            // leave the click handler.
            _speichern = Bau.Hauptknopf("Als Datei speichern …", async delegate { await SpeichernKlick(); });
            Hinweise.SetToolTip(_speichern, "Lädt die gewählte Fassung vom Server und speichert sie "
                + "als .kdbx-Datei. Dein jetziger Tresor ändert sich nicht.");
            Button schliessen = Bau.Knopf("Schließen", null);
            schliessen.DialogResult = DialogResult.Cancel;
            Hinweise.SetToolTip(schliessen, "Schließt das Fenster.");
            FlowLayoutPanel zeile = Bau.Zeile(_speichern, schliessen);
            zeile.Margin = new Padding(0, 12, 0, 0);
            basis.Controls.Add(zeile);

            // Enter triggers the save, and Escape or the close button ends the dialog with Cancel.
            AcceptButton = _speichern;
            CancelButton = schliessen;
            Controls.Add(basis);
            GroesseAenderbar("Fassungen", basis, _liste, einleitung, _fussText, _meldung);
        }

        /// <summary>
        /// MeldungText, Anzahl and Waehle expose the message, the row count and row selection to
        /// other code in the assembly.
        /// </summary>
        internal string MeldungText { get { return _meldung.Text; } }
        internal int Anzahl { get { return _liste.Items.Count; } }

        internal void Waehle(int index)
        {
            // The ListView indexer throws for an index outside the loaded rows.
            _liste.Items[index].Selected = true;
        }

        /// <summary>
        /// Loading starts only after the window is visible, so the connecting message can be seen
        /// while the request runs.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await Laden();
        }

        /// <summary>
        /// The "offline" code gets a hint to check the server address; every other code shows the
        /// server's own message.
        /// </summary>
        private static string FehlerText(WelraNo.Abgleich.ServerFehler ex)
        {
            return ex.Code == "offline"
                ? "Der Server ist nicht erreichbar. Stimmt die Adresse?"
                : ex.Message;
        }

        /// <summary>
        /// Replaces the rows with the server's list and shows the list, the save button and the
        /// footer only when there is at least one version.
        /// </summary>
        internal async System.Threading.Tasks.Task Laden()
        {
            _beschaeftigt = true;
            _meldung.Text = "Verbinde mit dem Server …";
            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread, which the
                // following control updates require.
                System.Collections.Generic.IReadOnlyList<WelraNo.Abgleich.Fassung> liste = await _verbindung.Fassungen().ConfigureAwait(true);
                // The dialog may have been closed during the request; return without touching
                // controls, while finally still clears the busy flag.
                if (IsDisposed) return;
                _liste.Items.Clear();
                foreach (WelraNo.Abgleich.Fassung f in liste)
                {
                    // Tag holds the version as an int, and SpeichernKlick unboxes it with an int
                    // cast, so the Tag type must stay int.
                    ListViewItem zeile = new ListViewItem(f.Version.ToString(CultureInfo.CurrentCulture)) { Tag = f.Version };
                    // Server time is converted to local time and shown with the short date and
                    // time pattern "g" of the user's culture.
                    zeile.SubItems.Add(f.ErstelltAm.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                    zeile.SubItems.Add(f.Geraet ?? string.Empty);
                    // Rounds up to whole kilobytes: 1 byte gives 1 KB, 1024 gives 1 KB, 1025 gives
                    // 2 KB and 0 gives 0 KB.
                    zeile.SubItems.Add(((f.Groesse + 1023) / 1024).ToString(CultureInfo.CurrentCulture) + " KB");
                    _liste.Items.Add(zeile);
                }
                _speichern.Visible = liste.Count > 0;
                _liste.Visible = liste.Count > 0;
                _fussText.Visible = liste.Count > 0;
                if (liste.Count > 0)
                {
                    // The newest-listed first row is preselected, so saving works without a click.
                    _liste.Items[0].Selected = true;
                }
                _meldung.Text = liste.Count == 0
                    ? "Der Server hat noch keine ältere Fassung."
                    : string.Empty;
            }
            catch (WelraNo.Abgleich.ServerFehler ex)
            {
                // On a server error the rows from an earlier load are left as they were and only
                // the message changes.
                if (!IsDisposed) _meldung.Text = FehlerText(ex);
            }
            finally
            {
                _beschaeftigt = false;
            }
        }

        internal async System.Threading.Tasks.Task SpeichernKlick()
        {
            if (_beschaeftigt) return;
            // With no row selected but rows present, the first row is taken; with an empty list
            // the method returns without a message.
            if (_liste.SelectedItems.Count != 1 && _liste.Items.Count > 0)
            {
                _liste.Items[0].Selected = true;
            }
            if (_liste.SelectedItems.Count != 1)
            {
                return;
            }
            int version = (int)_liste.SelectedItems[0].Tag;
            // For version 7 this suggests "Tresor-Fassung-7.kdbx"; the invariant culture keeps the
            // digits independent of the user's locale.
            string vorschlag = "Tresor-Fassung-" + version.ToString(CultureInfo.InvariantCulture) + ".kdbx";
            // A null target means the user cancelled, and nothing else happens.
            string ziel = Zielpfad != null ? Zielpfad(vorschlag) : Waehlen(vorschlag);
            if (ziel == null) return;
            // Notfalldatei, offener Tresor und seine Sicherung sind als Ziel ausgeschlossen.
            string verboten = VerbotenesZiel(ziel);
            if (verboten != null)
            {
                // A refused target only sets a red message and returns; the busy flag was not set,
                // so another try is possible at once.
                _meldung.ForeColor = PribeNex.Farbschema.Farbe(Color.Firebrick);
                _meldung.Text = verboten;
                return;
            }
            _beschaeftigt = true;
            // Red is set before the download so any error text appears red; only success switches
            // to green.
            _meldung.ForeColor = PribeNex.Farbschema.Farbe(Color.Firebrick);
            _meldung.Text = "Verbinde mit dem Server …";
            try
            {
                WelraNo.Abgleich.ServerDatei datei = await _verbindung.FassungLaden(version).ConfigureAwait(true);
                if (IsDisposed) return;
                byte[] daten = datei.Daten;
                // The write runs on the thread pool to keep the window responsive; WriteAllBytes
                // replaces an existing file, and only Waehlen asks before overwriting.
                await System.Threading.Tasks.Task.Run(delegate { System.IO.File.WriteAllBytes(ziel, daten); }).ConfigureAwait(true);
                if (IsDisposed) return;
                _meldung.ForeColor = PribeNex.Farbschema.Farbe(Color.SeaGreen);
                _meldung.Text = "Gespeichert: " + System.IO.Path.GetFileName(ziel);
            }
            catch (WelraNo.Abgleich.ServerFehler ex)
            {
                // Server errors and IO or access errors become the message; the dialog stays open
                // for another attempt.
                if (!IsDisposed) _meldung.Text = FehlerText(ex);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // Sonst verlässt die Ausnahme den async-Void-Klick und schließt die App.
                if (!IsDisposed) _meldung.Text = "Die Datei ließ sich nicht schreiben: " + ex.Message;
            }
            finally
            {
                // Once the dialog is disposed the flag is left alone.
                if (!IsDisposed) _beschaeftigt = false;
            }
        }

        /// <summary>
        /// Returns a German refusal text, or null when the target may be written. Paths are
        /// compared after GetFullPath, case-insensitively, so a relative name is resolved against
        /// the current directory before the comparison.
        /// </summary>
        internal string VerbotenesZiel(string ziel)
        {
            string absolut;
            try
            {
                absolut = System.IO.Path.GetFullPath(ziel);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException
                || ex is System.IO.PathTooLongException || ex is System.Security.SecurityException)
            {
                // A target that cannot be turned into a full path is refused outright.
                return "Dieser Dateiname ist nicht brauchbar. Wähle einen anderen.";
            }
            // The emergency-file rule applies even when no vault is open.
            if (absolut.EndsWith(".notfall", StringComparison.OrdinalIgnoreCase))
            {
                return "Eine Notfalldatei (.notfall) ist kein Ziel für eine Fassung. "
                    + "Wähle einen anderen Dateinamen.";
            }
            // Without an open vault only the two checks above apply.
            if (string.IsNullOrEmpty(_tresorPfad))
            {
                return null;
            }
            string tresorAbsolut;
            try
            {
                tresorAbsolut = System.IO.Path.GetFullPath(_tresorPfad);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException
                || ex is System.IO.PathTooLongException || ex is System.Security.SecurityException)
            {
                // If the open vault's own path cannot be resolved, the target is allowed, because
                // there is nothing to compare it against.
                return null;
            }
            // Matches differently cased spellings too, for example C:\a\T.kdbx and c:\A\t.KDBX.
            if (string.Equals(absolut, tresorAbsolut, StringComparison.OrdinalIgnoreCase))
            {
                return "Das ist dein offener Tresor. Speichere die Fassung als eigene Datei, "
                    + "zum Beispiel unter dem vorgeschlagenen Namen.";
            }
            // For an open vault C:\a\t.kdbx this blocks C:\a\t.kdbx.bak.
            if (string.Equals(absolut, tresorAbsolut + ".bak", StringComparison.OrdinalIgnoreCase))
            {
                return "Das ist die Sicherung deines offenen Tresors. Speichere die Fassung als "
                    + "eigene Datei, zum Beispiel unter dem vorgeschlagenen Namen.";
            }
            return null;
        }

        /// <summary>
        /// Shows the save dialog with the suggested name in the vault's folder and returns the
        /// chosen path, or null when it is cancelled.
        /// </summary>
        private string Waehlen(string vorschlag)
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "KeePass-Tresor (*.kdbx)|*.kdbx",
                FileName = vorschlag, DefaultExt = "kdbx",
            })
            {
                dialog.InitialDirectory = _ordner ?? string.Empty;
                // Asks before replacing an existing file; paths supplied through Zielpfad skip
                // this question.
                dialog.OverwritePrompt = true;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }
    }

    /// <summary>
    /// Erzeugt Passwörter oder Passphrasen nach den gewählten Einstellungen
    /// und setzt das Ergebnis in den Eintrag ein.
    /// </summary>
    internal sealed class GeneratorDialog : Dialog
    {
        /// <summary>
        /// Character mode is the default; the two radio buttons share one row, so checking one
        /// unchecks the other.
        /// </summary>
        private readonly RadioButton _zeichen = new RadioButton { Text = "Zeichen", AutoSize = true, Checked = true, Margin = new Padding(0, 0, 16, 0) };
        private readonly RadioButton _woerter = new RadioButton { Text = "Wörter (Passphrase)", AutoSize = true, Margin = new Padding(0) };
        /// <summary>
        /// NumericUpDown keeps the length between 8 and 128 and the word count between 4 and 12.
        /// </summary>
        private readonly NumericUpDown _laenge = new NumericUpDown { Minimum = 8, Maximum = 128, Value = 20, Width = 70, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 16, 0) };
        private readonly NumericUpDown _anzahl = new NumericUpDown { Minimum = 4, Maximum = 12, Value = 6, Width = 70, Anchor = AnchorStyles.Left, Margin = new Padding(0) };
        private readonly CheckBox _gross = Haken("Großbuchstaben A-Z");
        private readonly CheckBox _klein = Haken("Kleinbuchstaben a-z");
        private readonly CheckBox _ziffern = Haken("Ziffern 0-9");
        private readonly CheckBox _sonder = Haken("Sonderzeichen ! # $ % & * + - = ? @ _");
        private readonly CheckBox _ohne = Haken("Ohne leicht verwechselbare Zeichen (0 O o 1 l I |)");
        private readonly TextBox _vorschau = new TextBox { ReadOnly = true, Width = 460, Font = new Font(FontFamily.GenericMonospace, 12F), Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0) };
        private readonly Label _staerke = new Label { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        private readonly Label _laengeName;
        private readonly Label _anzahlName;

        public GeneratorDialog()
        {
            Text = "Passwort erzeugen";
            Hilfeabschnitt = "generator";
            FlowLayoutPanel basis = Bau.Spalte();
            basis.Controls.Add(Abstand(Bau.Zeile(_zeichen, _woerter), 0, 8));
            _laengeName = Feldname("Länge");
            _anzahlName = Feldname("Wörter");
            basis.Controls.Add(Abstand(Bau.Zeile(_laengeName, _laenge, _anzahlName, _anzahl), 0, 4));
            basis.Controls.AddRange(new Control[] { _gross, _klein, _ziffern, _sonder, _ohne });
            Label vorschauBeschriftung = Bau.Beschriftung("Vorschlag");
            basis.Controls.Add(vorschauBeschriftung);
            Button neu = Bau.Knopf("Neu würfeln", delegate { Erzeugen(); });
            Control zeile = PasswortFeld.Zeile(_vorschau, Hinweise, neu);
            basis.Controls.Add(zeile);
            basis.Controls.Add(_staerke);
            Button ok = Bau.Hauptknopf("Übernehmen", delegate { Uebernehmen(); });
            Button abbrechen = Bau.Knopf("Abbrechen", delegate { Close(); });
            abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = abbrechen;
            basis.Controls.Add(Abstand(Bau.Zeile(ok, abbrechen), 12, 0));
            Controls.Add(basis);

            Hinweise.SetToolTip(_zeichen, "Zufällige Zeichen. Gut für Konten, deren Passwort du nie selbst tippst.");
            Hinweise.SetToolTip(_woerter, "Zufällige Wörter mit Bindestrich. Gut zum Abtippen, etwa am Fernseher oder Handy.");
            Hinweise.SetToolTip(_laenge, "Anzahl der Zeichen, 8 bis 128. 20 reicht für fast alles.");
            Hinweise.SetToolTip(_anzahl, "Anzahl der Wörter, 4 bis 12. Sechs Wörter reichen für ein "
                + "Hauptpasswort, ab acht gilt die Passphrase als stark.");
            Hinweise.SetToolTip(_ohne, "Lässt 0 O o 1 l I | weg, damit du beim Abtippen nichts verwechselst.");
            Hinweise.SetToolTip(neu, "Erzeugt einen neuen Vorschlag mit denselben Einstellungen.");
            Hinweise.SetToolTip(ok, "Setzt den Vorschlag in den Eintrag ein.");
            // A NumericUpDown is built from child controls, so the hint is copied onto them to
            // appear over the text area and the spin buttons as well.
            foreach (Control kind in _laenge.Controls)
            {
                Hinweise.SetToolTip(kind, Hinweise.GetToolTip(_laenge));
            }
            foreach (Control kind in _anzahl.Controls)
            {
                Hinweise.SetToolTip(kind, Hinweise.GetToolTip(_anzahl));
            }
            Hinweise.SetToolTip(_laengeName, Hinweise.GetToolTip(_laenge));
            Hinweise.SetToolTip(_anzahlName, Hinweise.GetToolTip(_anzahl));
            Hinweise.SetToolTip(_gross, "Nimmt Großbuchstaben von A bis Z in den Vorschlag auf.");
            Hinweise.SetToolTip(_klein, "Nimmt Kleinbuchstaben von a bis z in den Vorschlag auf.");
            Hinweise.SetToolTip(_ziffern, "Nimmt die Ziffern 0 bis 9 in den Vorschlag auf.");
            Hinweise.SetToolTip(_sonder, "Nimmt die genannten Sonderzeichen auf. Lehnt eine Seite manche davon ab, nimm den Haken weg.");
            Hinweise.SetToolTip(_vorschau, "Der aktuelle Vorschlag. Mit „Übernehmen“ landet er im Eintrag.");
            Hinweise.SetToolTip(vorschauBeschriftung, Hinweise.GetToolTip(_vorschau));
            Hinweise.SetToolTip(_staerke, "Wie schwer der Vorschlag zu erraten ist: schwach, mittel oder stark.");
            Hinweise.SetToolTip(abbrechen, "Schließt den Generator. Das Passwort im Eintrag bleibt, wie es war.");
            foreach (CheckBox kaestchen in new[] { _gross, _klein, _ziffern, _sonder, _ohne })
            {
                kaestchen.CheckedChanged += delegate { Erzeugen(); };
            }
            // Switching modes toggles _zeichen in either direction, so this one handler covers
            // both radio buttons.
            _zeichen.CheckedChanged += delegate { Erzeugen(); };
            _laenge.ValueChanged += delegate { Erzeugen(); };
            _anzahl.ValueChanged += delegate { Erzeugen(); };
            // The first suggestion is built on Load, after all handlers and controls are in place.
            Load += delegate { Erzeugen(); };
        }

        /// <summary>
        /// Set only by Uebernehmen; it stays null when the dialog is cancelled.
        /// </summary>
        public Sicherheit.GeschuetzterWert Ergebnis { get; private set; }

        private static CheckBox Haken(string text)
        {
            // UseMnemonic is off so the "&" in the special-character label is drawn as-is rather
            // than taken as an access-key marker; every box starts checked.
            return new CheckBox { Text = text, AutoSize = true, Checked = true, UseMnemonic = false, Margin = new Padding(0, 4, 0, 4) };
        }

        private static Label Feldname(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) };
        }

        private static Control Abstand(Control zeile, int oben, int unten)
        {
            zeile.Margin = new Padding(0, oben, 0, unten);
            return zeile;
        }

        /// <summary>
        /// Shows the controls for the current mode, then builds a suggestion, copies it into the
        /// preview and rates its strength. The protected value is disposed once it has been copied.
        /// </summary>
        private void Erzeugen()
        {
            bool passwort = _zeichen.Checked;
            // The chained assignment gives every character-mode control the same visibility.
            _laengeName.Visible = _laenge.Visible = _gross.Visible = _klein.Visible = _ziffern.Visible = _sonder.Visible = _ohne.Visible = passwort;
            _anzahlName.Visible = _anzahl.Visible = !passwort;
            try
            {
                // Passphrase mode ignores all checkboxes and the length, joining the chosen number
                // of words with "-".
                using (Sicherheit.GeschuetzterWert vorschlag = passwort
                    ? Sicherheit.PasswortGenerator.Erzeugen(new Sicherheit.PasswortOptionen
                        {
                            Laenge = (int)_laenge.Value, Grossbuchstaben = _gross.Checked,
                            Kleinbuchstaben = _klein.Checked, Ziffern = _ziffern.Checked,
                            Sonderzeichen = _sonder.Checked, OhneVerwechselbare = _ohne.Checked,
                        })
                    : Sicherheit.PassphraseGenerator.Erzeugen((int)_anzahl.Value, '-'))
                {
                    _vorschau.Text = vorschlag.AlsText();
                    Sicherheit.StaerkeErgebnis pruefung = Sicherheit.StaerkePruefung.Bewerten(vorschlag);
                    _staerke.Text = "Stärke: " + HauptpasswortFelder.Bezeichnung(pruefung.Stufe);
                }
            }
            catch (ArgumentException)
            {
                // Any ArgumentException from the generators empties the preview, so Uebernehmen
                // then does nothing, and shows the hint to pick a group.
                _vorschau.Text = string.Empty;
                _staerke.Text = "Wähle mindestens eine Zeichengruppe.";
            }
        }

        private void Uebernehmen()
        {
            // An empty preview leaves the dialog open without a result.
            if (_vorschau.TextLength == 0)
            {
                return;
            }
            // The result is built from the preview text, and the box is cleared afterwards so the
            // suggestion no longer sits in the control.
            Ergebnis = Sicherheit.GeschuetzterWert.AusText(_vorschau.Text);
            _vorschau.Clear();
            // Setting DialogResult on the modal form closes it with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
