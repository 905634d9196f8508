/*
 * Reads a CSV password export, shows a preview and lets the user decide where each column goes
 * before the entries are written into the vault. Choosing a file, or changing the format
 * selection, runs Laden. Laden reads the table and prepares an ImportVorschau, with NortonImport
 * for the Norton format and CsvImport for every other format. It then fills the section list,
 * whose selection makes AbschnittZeigen fill the mapping grid. Edits in the grid's target column
 * are written back into the section's Zuordnung, and Zusammenfassen updates the summary and the
 * Übernehmen button. Uebernehmen writes the entries, resets the preview and closes with OK,
 * exposing the path and counts through properties. The flag _fuellt marks grid changes made by
 * code so they are not treated as user edits.
 */
using WelraNo.Import;
using WelraNo.Tresore;
using PribeNex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>
    /// Prüft einen CSV-Export und übernimmt ihn in den Tresor.
    /// </summary>
    internal sealed class NortonImportDialog : Dialog
    {
        /// <summary>
        /// The vault that Uebernehmen hands to NortonImport.Uebernehmen; the dialog uses it for
        /// nothing else.
        /// </summary>
        private readonly Tresor _tresor;
        private readonly Label _leer = Bau.Text("Noch keine Datei gewählt. Wähle oben die CSV-Datei, dann siehst du hier, was übernommen wird.", 560);
        private readonly Label _datei = Bau.Text(string.Empty, 560);
        private readonly Label _abschnittBeschriftung = Bau.Beschriftung("Abschnitt");
        /// <summary>
        /// Section list; item i always stands for _vorschau.Abschnitte[i], which Gewaehlt relies
        /// on. It is made visible only for the Norton format.
        /// </summary>
        private readonly ComboBox _abschnitt = new ComboBox
            { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Visible = false };
        /// <summary>
        /// Mapping grid with three columns added in the constructor: file column name (0), example
        /// (1) and target combo (2). The handlers below depend on these indices.
        /// </summary>
        private readonly DataGridView _zuordnung = new DataGridView
        {
            Width = 660,
            Height = 260,
            BackgroundColor = SystemColors.Window,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            Visible = false,
            // Mit nur einem Klick öffnet sich die Auswahlliste.
            EditMode = DataGridViewEditMode.EditOnEnter,
            EnableHeadersVisualStyles = false,
        };
        /// <summary>
        /// Its items are replaced for each section in AbschnittZeigen. Cell values are display
        /// names and are matched back to targets by name in ZuordnungUebernehmen.
        /// </summary>
        private readonly DataGridViewComboBoxColumn _zielSpalte = new DataGridViewComboBoxColumn
            { HeaderText = "Übernehmen als", FlatStyle = FlatStyle.Flat, FillWeight = 38,
              ToolTipText = "Wohin der Inhalt dieser Spalte im Eintrag kommt. „nicht übernehmen“ lässt die Spalte weg." };
        private readonly Label _abschnittHinweis = Bau.Text(string.Empty, 560);
        private readonly Label _zusammenfassung = Bau.Text(string.Empty, 560);
        private readonly Label _meldung = Bau.Meldung();
        private readonly Button _uebernehmen;
        private readonly Button _waehlen;
        private readonly Button _abbrechenKnopf;
        private readonly FlowLayoutPanel _knoepfe;
        /// <summary>
        /// Mirrors the state last set by UebernehmenZeigen, so tests can read it without touching
        /// the button.
        /// </summary>
        private bool _kannUebernehmen;
        /// <summary>
        /// Owned by the dialog: Leeren is called before it is replaced, when it is reset and when
        /// the form closes.
        /// </summary>
        private ImportVorschau _vorschau;
        /// <summary>
        /// Path of the file behind the current preview; set only after a successful read and
        /// cleared by Zuruecksetzen.
        /// </summary>
        private string _pfad;
        /// <summary>
        /// True while code fills or rewrites the grid, so that CellValueChanged does not treat
        /// those changes as a user's choice of target.
        /// </summary>
        private bool _fuellt;

        /// <summary>Die Formate der Auswahlliste, in dieser Reihenfolge.</summary>
        private static readonly ImportFormat[] FormatListe = new[]
            { ImportFormat.ChromeEdge, ImportFormat.Firefox, ImportFormat.Bitwarden, ImportFormat.KeePass };
        /// <summary>Das Format, das der Dialog prüft.</summary>
        private readonly ImportFormat _format;
        /// <summary>Auswahl „Automatisch erkennen“, die anderen Formate folgen in FormatListe.</summary>
        private readonly ComboBox _formatWahl;
        /// <summary>
        /// Set at the start of every Laden, even when reading then fails, unlike _pfad. This lets a
        /// format change retry a file that could not be read under the previous choice.
        /// </summary>
        private string _letzterPfad;

        /// <summary>Titel des Dialogs.</summary>
        internal static string Titel(ImportFormat format)
        {
            return "Aus " + CsvImport.Anzeigename(format) + " übernehmen";
        }

        /// <summary>Wo das jeweilige Programm die CSV-Datei ausgibt.</summary>
        private static string ExportWeg(ImportFormat format)
        {
            // The default branch covers KeePass and every format not listed, Norton included; the
            // Norton dialog uses its own intro text instead.
            switch (format)
            {
                case ImportFormat.ChromeEdge: return "Einstellungen, Passwörter, Passwörter exportieren";
                case ImportFormat.Firefox: return "Seite about:logins, Menü ⋯, Passwörter exportieren";
                case ImportFormat.Bitwarden: return "Tresor, Extras, Tresor exportieren, Format .csv";
                default: return "KeePassXC: Datenbank, Exportieren, In CSV-Datei";
            }
        }

        /// <summary>Das Format, für das der Dialog geöffnet wurde.</summary>
        public ImportFormat Format { get { return _format; } }

        /// <summary>
        /// Without a format argument the dialog opens in its Norton variant.
        /// </summary>
        public NortonImportDialog(Tresor tresor) : this(tresor, ImportFormat.Norton) { }

        /// <summary>
        /// Konstruktor für alle CSV-Formate: die Texte hängen vom Format ab.
        /// </summary>
        public NortonImportDialog(Tresor tresor, ImportFormat format)
        {
            _tresor = tresor;
            _format = format;
            string quelle = CsvImport.Anzeigename(format);
            Text = Titel(format);
            Hilfeabschnitt = format == ImportFormat.Norton ? "norton" : "import";

            FlowLayoutPanel inhalt = Bau.Spalte();
            Label intro = Bau.Text(format == ImportFormat.Norton
                ? "Exportiere im Norton Password Manager deine Daten als CSV-Datei und wähle sie hier aus. Am sichersten exportierst du auf einen USB-Stick, denn die Datei enthält alle Passwörter im Klartext. Nach der Übernahme löscht WelraNo die Datei."
                : "Exportiere in " + quelle + " deine Passwörter als CSV-Datei (" + ExportWeg(format)
                  + ") und wähle sie hier aus. Am sichersten exportierst du auf einen USB-Stick, denn die Datei enthält alle Passwörter im Klartext. Nach der Übernahme löscht WelraNo die Datei.", 560);
            Hinweise.SetToolTip(intro, format == ImportFormat.Norton
                ? "Schritt für Schritt steht es in der Hilfe unter „Aus Norton übernehmen“." : "Schritt für Schritt steht es in der Hilfe unter „Aus anderen Programmen übernehmen“.");
            inhalt.Controls.Add(intro);

            // Only the non-Norton variant gets a format selection; for Norton the format is fixed.
            if (format != ImportFormat.Norton)
            {
                Label formatBeschriftung = Bau.Beschriftung("Format der Datei");
                Hinweise.SetToolTip(formatBeschriftung, "Aus welchem Programm die Datei stammt. „Automatisch erkennen“ liest es an der ersten Zeile der Datei ab.\nWählst du ein Format selbst, wird die Datei sofort neu gelesen.");
                inhalt.Controls.Add(formatBeschriftung);
                _formatWahl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
                _formatWahl.Items.Add("Automatisch erkennen");
                foreach (ImportFormat f in FormatListe) _formatWahl.Items.Add(CsvImport.Anzeigename(f));
                _formatWahl.SelectedIndex = 0;
                // Wählt man das Format selbst, wird die Datei gleich neu gelesen.
                _formatWahl.SelectedIndexChanged += (s, e) =>
                {
                    // Prefers the last successfully loaded path, then the last attempted one.
                    // Example: a file fails under automatic detection, so _pfad is null and
                    // _letzterPfad holds it. Choosing Firefox rereads that file. The
                    // GewaehltesFormat setter triggers this too, but only when the index actually
                    // changes.
                    if (_pfad != null || _letzterPfad != null) Laden(_pfad ?? _letzterPfad);
                };
                Hinweise.SetToolTip(_formatWahl, "Aus welchem Programm die Datei stammt. „Automatisch erkennen“ liest es an der ersten Zeile der Datei ab.\nWählst du ein Format selbst, wird die Datei sofort neu gelesen.");
                inhalt.Controls.Add(_formatWahl);
            }

            // Until a preview can be taken over, Enter opens the file picker; UebernehmenZeigen
            // swaps the AcceptButton later.
            _waehlen = Bau.Hauptknopf("CSV-Datei wählen …", (s, e) => Waehlen());
            AcceptButton = _waehlen;
            Hinweise.SetToolTip(_waehlen, "Öffnet den Export aus " + quelle + ". Noch wird nichts übernommen, erst siehst du eine Vorschau.");
            inhalt.Controls.Add(_waehlen);
            _leer.ForeColor = SystemColors.GrayText;
            _leer.Margin = new Padding(0, 8, 0, 8);
            Hinweise.SetToolTip(_leer, "Hier erscheint die Vorschau, sobald du eine Datei gewählt hast.");
            inhalt.Controls.Add(_leer);
            _datei.Visible = false;
            _datei.Margin = new Padding(0, 8, 0, 0);
            Hinweise.SetToolTip(_datei, "Die gewählte Exportdatei. Sie wird nach der Übernahme gelöscht.");
            inhalt.Controls.Add(_datei);
            _abschnittBeschriftung.Visible = false;
            Hinweise.SetToolTip(_abschnittBeschriftung,
                "Norton exportiert Anmeldungen, Zahlungskarten und Notizen in eigenen Abschnitten.\nHier wählst du, welchen Abschnitt du unten prüfst.");
            inhalt.Controls.Add(_abschnittBeschriftung);
            inhalt.Controls.Add(_abschnitt);
            Hinweise.SetToolTip(_abschnitt,
                "Norton exportiert Anmeldungen, Zahlungskarten und Notizen in eigenen Abschnitten.\nHier wählst du, welchen Abschnitt du unten prüfst.");
            _abschnitt.SelectedIndexChanged += (s, e) => AbschnittZeigen();
            _abschnittHinweis.Margin = new Padding(0, 8, 0, 8);
            _abschnittHinweis.Visible = false;
            Hinweise.SetToolTip(_abschnittHinweis, "Als welche Art Eintrag dieser Abschnitt im Tresor landet.");
            inhalt.Controls.Add(_abschnittHinweis);
            _zuordnung.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = "Spalte in der Datei", ReadOnly = true, FillWeight = 28,
                  ToolTipText = "So heißt die Spalte im Export aus " + quelle + "." });
            _zuordnung.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = "Beispiel", ReadOnly = true, FillWeight = 34,
                  ToolTipText = "Der erste ausgefüllte Wert dieser Spalte. Geheimes bleibt verborgen." });
            _zuordnung.Columns.Add(_zielSpalte);
            // Commits the combo choice at once, so CellValueChanged fires right after the pick
            // instead of only when the cell is left.
            _zuordnung.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_zuordnung.IsCurrentCellDirty) _zuordnung.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Only column 2 carries user decisions. Writes in column 1 from ZuordnungUebernehmen
            // fall outside this check anyway.
            _zuordnung.CellValueChanged += (s, e) => { if (!_fuellt && e.ColumnIndex == 2) ZuordnungUebernehmen(); };
            Hinweise.SetToolTip(_zuordnung, "Links die Spalten aus der Datei, rechts wohin sie kommen.\nGeheime Spalten wie Passwort, Kartennummer und PIN zeigen keinen Inhalt.");
            inhalt.Controls.Add(_zuordnung);
            _zusammenfassung.Margin = new Padding(0, 8, 0, 0);
            _zusammenfassung.Visible = false;
            _meldung.Visible = false;
            Hinweise.SetToolTip(_zusammenfassung, "So viele Einträge legt „Übernehmen“ an. Schon vorhandene werden dabei übersprungen.");
            inhalt.Controls.Add(_zusammenfassung);
            inhalt.Controls.Add(_meldung);
            _uebernehmen = Bau.Knopf("Übernehmen", (s, e) => Uebernehmen());
            _uebernehmen.Visible = false;
            Hinweise.SetToolTip(_uebernehmen, "Legt die Einträge im Tresor an und überspringt schon vorhandene. Ist der Tresor gespeichert, wird die CSV-Datei gelöscht.");
            Button abbrechen = Bau.Knopf("Abbrechen", (s, e) => Close());
            abbrechen.DialogResult = DialogResult.Cancel;
            Hinweise.SetToolTip(abbrechen, "Schließt das Fenster, ohne etwas zu übernehmen. Die CSV-Datei bleibt dann liegen.");
            CancelButton = abbrechen;
            _abbrechenKnopf = abbrechen;
            // The button row is kept so OnLoad can set its order.
            FlowLayoutPanel knoepfe = _knoepfe = Bau.Zeile(_uebernehmen, abbrechen);
            knoepfe.Margin = new Padding(0, 12, 0, 0);
            inhalt.Controls.Add(knoepfe);
            Controls.Add(inhalt);
            GroesseAenderbar("Import", inhalt, _zuordnung,
                intro, _leer, _datei, _abschnittHinweis, _zusammenfassung, _meldung);
            _spalte = inhalt;
            // Snapshot of the children in the order they were added, used by OnLoad to restore
            // that order.
            _reihenfolge = inhalt.Controls.Cast<Control>().ToArray();
            // Clears the preview on every close, whether through Übernehmen, Abbrechen or the
            // window's close box.
            FormClosed += (s, e) => { if (_vorschau != null) _vorschau.Leeren(); };
        }

        /// <summary>
        /// Runs after the base load, so the layout below works on the dialog as shown. Layout is
        /// suspended while indices change, so the column is arranged once.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _spalte.SuspendLayout();
            // Stellt die Reihenfolge wieder her, in der die Kinder hinzugefügt wurden.
            foreach (Control c in _reihenfolge) if (!c.IsHandleCreated) { c.Handle.ToString(); }
            for (int i = 0; i < _reihenfolge.Length; i++) _spalte.Controls.SetChildIndex(_reihenfolge[i], i);
            _spalte.ResumeLayout(true);
            Bau.Reihenfolge(_knoepfe, _uebernehmen, _abbrechenKnopf);
        }

        private readonly FlowLayoutPanel _spalte;
        private readonly Control[] _reihenfolge;

        /// <summary>Pfad der übernommenen CSV-Datei.</summary>
        public string ImportierteDatei { get; private set; }

        /// <summary>Das Format, aus dem die übernommene Datei stammte.</summary>
        public ImportFormat ErkanntesFormat { get; private set; }

        /// <summary>Zählung der Übernahme, für den Hinweis nach dem Speichern.</summary>
        public ImportErgebnis Ergebnis { get; private set; }

        /// <summary>Für den Test: ob „Übernehmen“ eingeblendet ist.</summary>
        internal bool KannUebernehmenFuerTest { get { return _kannUebernehmen; } }

        /// <summary>Der Abschnitt, der hinter der gewählten Zeile steht.</summary>
        private ImportAbschnitt Gewaehlt
        {
            // Null when no file is loaded or no section is selected. Otherwise the section at the
            // same index as the combo item, as filled in Laden.
            get { return _vorschau != null && _abschnitt.SelectedIndex >= 0 ? _vorschau.Abschnitte[_abschnitt.SelectedIndex] : null; }
        }

        /// <summary>Das CSV-Format, das der Nutzer per Auswahlliste vorgibt. <c>null</c> heißt: automatisch.</summary>
        internal ImportFormat? GewaehltesFormat
        {
            get
            {
                // The Norton dialog has no selection and always reports Norton. For the other
                // formats null means automatic detection in CsvImport.Vorbereiten.
                if (_formatWahl == null) return ImportFormat.Norton;
                // Example: index 2 gives FormatListe[1], Firefox; index 0 or -1 gives null.
                return _formatWahl.SelectedIndex <= 0 ? null : (ImportFormat?)FormatListe[_formatWahl.SelectedIndex - 1];
            }
            // A format missing from FormatListe gives IndexOf -1, so the index becomes 0 and the
            // selection falls back to automatic detection.
            set { if (_formatWahl != null) _formatWahl.SelectedIndex = value == null ? 0 : Array.IndexOf(FormatListe, value.Value) + 1; }
        }

        // ---------------------------------------------------------------- Auswahl

        private void Waehlen()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = _format == ImportFormat.Norton ? "Norton-Export wählen" : "Export aus " + CsvImport.Anzeigename(_format) + " wählen",
                Filter = "CSV-Datei (*.csv)|*.csv|Alle Dateien (*.*)|*.*",
            })
            {
                // Cancelling the file picker leaves the current preview and path untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Laden(dialog.FileName);
            }
        }

        /// <summary>Liest eine Datei und zeigt die Vorschau. Vom Testhaken nutzbar.</summary>
        internal void Laden(string pfad)
        {
            // Clears an earlier message before each attempt.
            Zeigen(_meldung, string.Empty);
            _letzterPfad = pfad;
            ImportVorschau geladen;
            bool aussen;
            try
            {
                // Only IOException, FormatException and UnauthorizedAccessException are caught
                // below; any other exception leaves this method.
                System.Collections.Generic.List<System.Collections.Generic.List<string>> tabelle = CsvDatei.Lesen(pfad);
                // The Norton variant prepares the table without a format. The others pass the
                // chosen format or null for automatic.
                geladen = _format == ImportFormat.Norton
                    ? NortonImport.Vorbereiten(tabelle)
                    : CsvImport.Vorbereiten(tabelle, GewaehltesFormat);
            }
            catch (Exception ausnahme) when (ausnahme is IOException || ausnahme is FormatException || ausnahme is UnauthorizedAccessException)
            {
                // A failed read discards the previous preview as well. Only a FormatException's
                // own message reaches the user; other errors get a generic text, and the details
                // go to the log.
                Zuruecksetzen();
                Zeigen(_meldung, ausnahme is FormatException ? ausnahme.Message : "Die Datei lässt sich nicht lesen.");
                Protokoll.Fehler(_format == ImportFormat.Norton ? "Norton-CSV lesen" : "Import-CSV lesen", ausnahme);
                return;
            }
            // The old preview is cleared only once the new one has loaded, so a failure before
            // this point keeps nothing half-replaced.
            if (_vorschau != null) _vorschau.Leeren();
            _vorschau = geladen;
            _pfad = pfad;

            _leer.Visible = false;
            _datei.Text = "Datei: " + pfad;
            _datei.Visible = true;
            _abschnitt.Items.Clear();
            foreach (ImportAbschnitt a in _vorschau.Abschnitte)
                _abschnitt.Items.Add(a.Bezeichnung + " (" + a.AnzahlZeilen + ")");
            // The section list is shown only for Norton. For other formats it stays hidden, but
            // its selection still drives the grid.
            aussen = _format == ImportFormat.Norton;
            _abschnittBeschriftung.Visible = aussen;
            _abschnitt.Visible = aussen;
            // Items.Clear leaves SelectedIndex at -1, so setting 0 raises SelectedIndexChanged and
            // AbschnittZeigen fills the grid for the first section.
            _abschnitt.SelectedIndex = 0;
            Zusammenfassen();
        }

        /// <summary>Leert alles, was zur letzten Datei gehört.</summary>
        private void Zuruecksetzen()
        {
            if (_vorschau != null) _vorschau.Leeren();
            _vorschau = null;
            _pfad = null;
            // Hides Übernehmen and makes the file picker the Enter target again.
            UebernehmenZeigen(false);
            // The guard also covers clearing rows, so removing them is not read as a user edit.
            _fuellt = true;
            _zuordnung.Rows.Clear();
            _fuellt = false;
            _zuordnung.Visible = false;
            _abschnitt.Items.Clear();
            _abschnitt.Visible = false;
            _abschnittBeschriftung.Visible = false;
            Zeigen(_abschnittHinweis, string.Empty);
            Zeigen(_zusammenfassung, string.Empty);
            _datei.Visible = false;
            _leer.Visible = true;
        }

        /// <summary>
        /// Fills the grid for the selected section. A section without Art is unknown to the import
        /// and only gets a note.
        /// </summary>
        private void AbschnittZeigen()
        {
            ImportAbschnitt a = Gewaehlt;
            if (a == null) return;
            if (a.Art == null)
            {
                _zuordnung.Visible = false;
                // Singular and plural text follow the row count: 1 gives "Sein Eintrag…", 5 gives
                // "Seine 5 Einträge…".
                Zeigen(_abschnittHinweis, "Diesen Abschnitt kennt WelraNo nicht. " + (a.AnzahlZeilen == 1
                    ? "Sein Eintrag wird übersprungen und bleibt in Norton."
                    : "Seine " + a.AnzahlZeilen + " Einträge werden übersprungen und bleiben in Norton."));
                return;
            }
            Zeigen(_abschnittHinweis, "Wird übernommen als: " + EintragsFelder.Anzeigename(a.Art.Value)
                + (_format == ImportFormat.Norton ? "." : " (erkannt als " + CsvImport.Anzeigename(a.Format) + ")."));
            // The combo items are filled before the rows, because each row's third cell gets the
            // display name of its current target, which the column should list.
            IReadOnlyList<ImportZiel> ziele = NortonImport.MoeglicheZiele(a);
            _fuellt = true;
            _zuordnung.Rows.Clear();
            _zielSpalte.Items.Clear();
            _zielSpalte.Items.AddRange(ziele.Select(z => (object)NortonImport.Anzeigename(z)).ToArray());
            // One row per header column; Beispiel(i) and Zuordnung[i] share the index of
            // Kopfzeile[i].
            for (int i = 0; i < a.Kopfzeile.Count; i++)
            {
                _zuordnung.Rows.Add(a.Kopfzeile[i], Einzeilig(a.Beispiel(i)),
                    NortonImport.Anzeigename(a.Zuordnung[i]));
            }
            _fuellt = false;
            _zuordnung.Visible = true;
            // No cell is left current; with EditOnEnter a current combo cell would open for
            // editing right away.
            _zuordnung.ClearSelection();
            _zuordnung.CurrentCell = null;
        }

        /// <summary>
        /// Writes the grid's target column back into the selected section. It then refreshes the
        /// examples and the summary.
        /// </summary>
        private void ZuordnungUebernehmen()
        {
            ImportAbschnitt a = Gewaehlt;
            if (a == null || a.Art == null) return;
            IReadOnlyList<ImportZiel> ziele = NortonImport.MoeglicheZiele(a);
            _fuellt = true;
            for (int i = 0; i < _zuordnung.Rows.Count; i++)
            {
                // The name is matched back to a target among the section's possible targets.
                // Without a match FirstOrDefault gives the type's default value.
                string name = _zuordnung.Rows[i].Cells[2].Value as string;
                ImportZiel ziel = ziele.FirstOrDefault(z => NortonImport.Anzeigename(z) == name);
                a.Zuordnung[i] = ziel;
                // Every example is reread after the mapping is written, so column 1 shows
                // a.Beispiel under the new mapping.
                _zuordnung.Rows[i].Cells[1].Value = Einzeilig(a.Beispiel(i));
            }
            _fuellt = false;
            Zusammenfassen();
        }

        private void Zusammenfassen()
        {
            // Counts only recognised sections that have rows. Example: 12 logins, 3 cards and an
            // unknown section with 2 rows give "Gefunden: 12 × …, 3 × … ." followed by "2 Einträge
            // in nicht erkannten Abschnitten werden übersprungen."
            IEnumerable<string> teile = _vorschau.Abschnitte
                .Where(a => a.Art != null && a.AnzahlZeilen > 0)
                .Select(a => a.AnzahlZeilen + " × " + EintragsFelder.Anzeigename(a.Art.Value));
            Zeigen(_zusammenfassung, "Gefunden: " + string.Join(", ", teile) + "."
                + (_vorschau.AnzahlUnerkannt > 0 ? " " + Anzahl(_vorschau.AnzahlUnerkannt, "Eintrag", "Einträge")
                    + " in nicht erkannten Abschnitten " + (_vorschau.AnzahlUnerkannt == 1 ? "wird" : "werden") + " übersprungen." : string.Empty));
            // Übernehmen is offered as soon as any recognised row exists.
            UebernehmenZeigen(_vorschau.AnzahlErkannt > 0);
        }

        private void UebernehmenZeigen(bool kann)
        {
            _kannUebernehmen = kann;
            _uebernehmen.Visible = kann;
            // The main style and the Enter key move together to the next step: to Übernehmen once
            // possible, otherwise back to the file picker.
            Bau.Art(_uebernehmen, kann ? Knopfart.Hauptaktion : Knopfart.Normal);
            Bau.Art(_waehlen, kann ? Knopfart.Normal : Knopfart.Hauptaktion);
            AcceptButton = kann ? _uebernehmen : _waehlen;
        }

        // ---------------------------------------------------------------- Übernahme

        internal void Uebernehmen()
        {
            // Also reachable from tests, hence the guard: nothing happens without a loaded
            // preview, a path and at least one recognised row.
            if (_vorschau == null || _pfad == null || _vorschau.AnzahlErkannt == 0) return;
            ImportErgebnis erg;
            // Any exception is caught here. It is logged and shown, and the file and the dialog's
            // preview stay as they are.
            try { erg = NortonImport.Uebernehmen(_tresor, _vorschau); }
            catch (Exception ausnahme)
            {
                Protokoll.Fehler(_format == ImportFormat.Norton ? "Norton-Import übernehmen" : "CSV-Import übernehmen", ausnahme);
                PribeNex.Meldung.Zeige(this, "Die Übernahme hat nicht geklappt. Die CSV-Datei bleibt unverändert liegen, Einzelheiten stehen im Protokoll.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Protokoll.Ereignis((_format == ImportFormat.Norton ? "Norton" : "CSV") + "-Import: " + CsvImport.Anzeigename(_format) + ", " + erg.Uebernommen + " übernommen, "
                + erg.Doppelt + " doppelt, " + erg.Leer + " leer, " + erg.Uebersprungen + " übersprungen");
            // The path is saved first because Zuruecksetzen clears _pfad.
            string quelle = _pfad;
            // The reported format comes from the first recognised section. If there is none, the
            // dialog's own format is used.
            ImportAbschnitt erkannter = _vorschau.Abschnitte.FirstOrDefault(a => a.Art != null);
            ErkanntesFormat = erkannter != null ? erkannter.Format : _format;
            Zuruecksetzen();
            // Duplicates count as success because those entries already exist in the vault.
            // Example: only empty rows give 0 + 0, so the dialog stays open with a note, and
            // Ergebnis and ImportierteDatei stay unset.
            if (erg.Uebernommen + erg.Doppelt == 0)
            {
                Zeigen(_meldung, "In den erkannten Abschnitten stehen nur leere Zeilen. Es wurde nichts übernommen, die CSV-Datei bleibt liegen.");
                return;
            }
            Ergebnis = erg;
            ImportierteDatei = quelle;
            // Setting DialogResult closes a modal dialog with OK; the caller reads Ergebnis,
            // ImportierteDatei and ErkanntesFormat.
            DialogResult = DialogResult.OK;
        }

        /// <summary>Löscht die Datei und sagt, wieviel im Tresor steht.</summary>
        internal static void CsvNachSpeichernLoeschen(IWin32Window besitzer, string pfad, ImportErgebnis ergebnis = null, ImportFormat format = ImportFormat.Norton)
        {
            // The message joins the result counts (empty when ergebnis is null), the deletion
            // outcome and a caution about SSDs and USB sticks.
            PribeNex.Meldung.Zeige(besitzer, Ergebnistext(ergebnis) + CsvLoeschen(pfad) + Environment.NewLine + Environment.NewLine
                + "Auf einer SSD oder einem USB-Stick ist nicht sicher, dass gelöschte Daten wirklich weg sind. Leere den Papierkorb, falls du die Datei vorher verschoben hast.",
                Titel(format), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Löscht die Datei und sagt, ob das geklappt hat.</summary>
        internal static string CsvLoeschen(string pfad)
        {
            try
            {
                // Deletion errors other than IOException and UnauthorizedAccessException are not
                // caught and leave this method.
                CsvDatei.Loeschen(pfad);
                Protokoll.Ereignis("Norton-CSV gelöscht");
                return "Die CSV-Datei ist gelöscht.";
            }
            catch (Exception ausnahme) when (ausnahme is IOException || ausnahme is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Import-CSV löschen", ausnahme);
                // On failure the full path is shown so the user can delete the file by hand.
                return "Die CSV-Datei ließ sich nicht löschen. Lösche sie bitte selbst: " + pfad;
            }
        }

        private static string Ergebnistext(ImportErgebnis ergebnis)
        {
            // Example: Uebernommen 1, Doppelt 2, Leer 0, Uebersprungen 0 gives "1 Eintrag
            // übernommen und gespeichert, 2 waren schon da." plus two line breaks.
            if (ergebnis == null) return string.Empty;
            return Anzahl(ergebnis.Uebernommen, "Eintrag", "Einträge") + " übernommen und gespeichert"
                + (ergebnis.Doppelt > 0 ? ", " + ergebnis.Doppelt + (ergebnis.Doppelt == 1 ? " war" : " waren") + " schon da" : string.Empty)
                + (ergebnis.Leer > 0 ? ", " + Anzahl(ergebnis.Leer, "leere Zeile", "leere Zeilen") + " ausgelassen" : string.Empty)
                + (ergebnis.Uebersprungen > 0 ? ", " + ergebnis.Uebersprungen + " aus nicht erkannten Abschnitten übersprungen" : string.Empty) + "."
                + Environment.NewLine + Environment.NewLine;
        }

        // ---------------------------------------------------------------- kleine Hilfen

        private static void Zeigen(Label hinweis, string text)
        {
            hinweis.Text = text;
            // An empty text also hides the label, so callers clear and hide in one step; text must
            // not be null.
            hinweis.Visible = text.Length > 0;
        }

        private static string Einzeilig(string wert)
        {
            // Every kind of line break becomes " / " and empty lines are dropped. Example:
            // "a\r\n\r\nb" gives "a / b". wert must not be null.
            return string.Join(" / ", wert.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries));
        }

        internal static string Anzahl(int n, string einzahl, string mehrzahl)
        {
            // Example: (1, "Eintrag", "Einträge") gives "1 Eintrag"; 0 and 2 take the plural, as
            // in "0 Einträge".
            return n + " " + (n == 1 ? einzahl : mehrzahl);
        }
    }
}
