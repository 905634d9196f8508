/*
 * Shows a dialog that warns about plaintext export and writes the CSV built from the vault to a
 * preset or chosen path. Speichern takes the target from ZielVorgabe or a save dialog, refuses
 * names reserved for vault files and asks for confirmation when the path looks cloud-synced. It
 * then writes UTF-8 bytes through TresorDatei.BytesAtomarSchreiben. On success it sets Datei and
 * closes with OK; on failure the reason appears in _meldung and the dialog stays open.
 * AssistentErgebnis only holds the opening window's result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Import;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Exportiert alle Eintraege als CSV-Datei. Die Datei ist nicht verschluesselt.</summary>
    internal sealed class CsvExportDialog : Dialog
    {
        private readonly Tresor _tresor;
        /// <summary>
        /// Shared message label: Speichern writes refusal and error texts into it, and OnLoad ties
        /// its visibility to whether it has text.
        /// </summary>
        private readonly Label _meldung = Bau.Meldung();

        public CsvExportDialog(Tresor tresor)
        {
            _tresor = tresor;
            Text = "Als CSV-Datei exportieren";
            Hilfeabschnitt = "export";

            FlowLayoutPanel spalte = Bau.Spalte();
            Label warnung = Bau.Text("Achtung: Die CSV-Datei enthält alle deine Passwörter im Klartext. Jeder, der die Datei findet, kann sie lesen. Lege sie nur auf einen USB-Stick oder einen Ordner, den nur du kennst, und lösche sie, sobald du sie nicht mehr brauchst.", 560);
            warnung.ForeColor = Farbschema.Farbe(Color.Firebrick);
            warnung.Font = new Font(warnung.Font, FontStyle.Bold);
            Hinweise.SetToolTip(warnung, "Anders als die KDBX-Kopie ist die CSV-Datei nicht verschlüsselt.\nWer sie öffnet, sieht alle Benutzernamen und Passwörter.");
            spalte.Controls.Add(warnung);
            Label wolken = Bau.Text("Speichere nicht in einem Ordner, der mit einem Online-Dienst abgeglichen wird (OneDrive, Dropbox, Google Drive, iCloud). Dann läge die Klartextdatei auch auf fremden Servern.", 560);
            Hinweise.SetToolTip(wolken, "WelraNo selbst schickt nichts ins Netz. Ein abgeglichener Ordner lädt die Datei aber von allein hoch.");
            spalte.Controls.Add(wolken);
            Label format = Bau.Text("Das Format passt zum CSV-Export von KeePassXC. Der Papierkorb wird nicht mit ausgegeben.", 560);
            Hinweise.SetToolTip(format, "Spalten: Group, Title, Username, Password, URL, Notes, TOTP, Icon, Last Modified, Created.\nKeePassXC, Bitwarden und andere Programme lesen diese Datei.");
            spalte.Controls.Add(format);
            Hinweise.SetToolTip(_meldung, "Warum das Speichern nicht geklappt hat.");
            spalte.Controls.Add(_meldung);

            Button speichern = Bau.Hauptknopf("Speichern unter …", (s, e) => Speichern());
            Button abbrechen = Bau.Knopf("Abbrechen", (s, e) => Close());
            // Together with CancelButton, Esc closes the dialog with Cancel and nothing is
            // written.
            abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = speichern;
            CancelButton = abbrechen;
            FlowLayoutPanel aktionen = Bau.Zeile(speichern, abbrechen);
            aktionen.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(aktionen);
            Controls.Add(spalte);
            Hinweise.SetToolTip(speichern, "Fragt nach dem Speicherort und schreibt dann die Klartextdatei.");
            Hinweise.SetToolTip(abbrechen, "Schließt das Fenster. Es wird nichts geschrieben.");
        }

        /// <summary>Pfad der geschriebenen Datei; sonst NULL.</summary>
        public string Datei { get; private set; }

        /// <summary>Ziel aus der Vorlage. Dann erscheint kein Speichern-Dialog.</summary>
        internal string ZielVorgabe { get; set; }

        /// <summary>Pfad der geoeffneten Tresordatei.</summary>
        internal string Tresorpfad { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Set once here because the TextChanged handler below only reacts to later changes, so
            // a label that is empty at load would otherwise still show.
            _meldung.Visible = _meldung.Text.Length > 0;
            _meldung.TextChanged += (s, a) => _meldung.Visible = _meldung.Text.Length > 0;
        }

        /// <summary>Prueft nur den Pfad auf Namen bekannter Wolkenordner.</summary>
        internal static bool InWolkenordner(string pfad)
        {
            // Forward slashes are turned into backslashes so both separator styles match the same
            // markers, e.g. "C:/Users/a/Dropbox/x.csv" becomes "C:\Users\a\Dropbox\x.csv" and
            // contains "\Dropbox".
            string s = (pfad ?? string.Empty).Replace('/', '\\');
            string[] marken = { "OneDrive", "Dropbox", "Google Drive", "GoogleDrive", "iCloud", "Nextcloud", "pCloud", "MEGA" };
            foreach (string m in marken)
            {
                // Plain case-insensitive substring test after a backslash, so a folder like
                // "\OneDriveBackup" also counts as a match.
                if (s.IndexOf("\\" + m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private void Speichern()
        {
            // A preset target skips the save dialog entirely; null from Waehlen means the user
            // cancelled, so nothing happens.
            string ziel = ZielVorgabe ?? Waehlen();
            if (ziel == null) return;

            // Blocks the open vault path, its ".bak" sibling and any ".kdbx" name, so the
            // plaintext export cannot replace a vault file.
            if (TresorDatei.GleicheDatei(ziel, Tresorpfad) ||
                TresorDatei.GleicheDatei(ziel, Tresorpfad == null ? null : Tresorpfad + ".bak") ||
                string.Equals(System.IO.Path.GetExtension(ziel), ".kdbx", System.StringComparison.OrdinalIgnoreCase))
            {
                _meldung.Text = "Dieser Ziel-Name ist für Tresordateien reserviert. Wähle einen anderen Namen mit der Endung .csv.";
                return;
            }

            if (InWolkenordner(ziel))
            {
                DialogResult wahl = Meldung.Zeige(this,
                    "Dieser Ordner scheint mit einem Online-Dienst abgeglichen zu werden. Die Datei mit allen Passwörtern im Klartext würde dort hochgeladen." +
                    Environment.NewLine + Environment.NewLine +
                    "Trotzdem hier speichern?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Any answer other than Yes aborts without writing.
                if (wahl != DialogResult.Yes) return;
            }

            try
            {
                // UTF8Encoding(false) writes no byte order mark.
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(CsvExport.Erzeugen(_tresor));
                TresorDatei.BytesAtomarSchreiben(ziel, bytes);
            }
            catch (Exception ex)
            {
                // Logs the failure and leaves the dialog open so another target can be tried;
                // Datei stays null.
                Protokoll.Fehler("CSV-Export", ex);
                _meldung.Text = "Die Datei konnte nicht geschrieben werden: " + ex.Message;
                return;
            }
            Protokoll.Ereignis("CSV-Export geschrieben");
            Datei = ziel;
            // Setting DialogResult on a modal dialog closes it, and the caller can then read
            // Datei.
            DialogResult = DialogResult.OK;
        }

        private string Waehlen()
        {
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "CSV-Datei (*.csv)|*.csv",
                Title = "CSV-Export speichern unter",
                FileName = "Passwoerter-Export.csv",
                OverwritePrompt = true
            })
            {
                // OverwritePrompt makes the dialog ask before replacing an existing file;
                // cancelling returns null, which Speichern treats as abort.
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
            }
        }
    }

    /// <summary>Ergebnis des Eroeffnungsfensters.</summary>
    internal sealed class AssistentErgebnis
    {
        public string Pfad { get; set; }
        public Tresor Tresor { get; set; }
        public GeschuetzterWert Schluessel { get; set; }
        public bool NortonImportStarten { get; set; }
    }
}
