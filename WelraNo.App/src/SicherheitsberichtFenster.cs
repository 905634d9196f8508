/*
 * Builds and shows a security report for the entries of a vault and lets the user act on each
 * finding: open the entry, switch to https, open the password change page, defer, hide, work
 * through findings in order, move entries to the trash, or check passwords for data leaks. Fuellen
 * recreates the findings in _alle from Sicherheitsbericht.Erstellen, Anzeigen filters, sorts and
 * lists them while keeping the selection, and Knoepfe sets the buttons from the selection and the
 * busy flag. Each action sets the busy flag, changes or opens the entry, saves through
 * NachAenderung, checks Weg after every dialog or await, and refills the list. Leak counts are
 * kept per Kennung together with an HMAC fingerprint of the password, so a count is dropped once
 * the password changes; deferred finding keys are written back to the settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Zeigt, welche Einträge schwach, doppelt, alt, ohne https oder abgelaufen sind, und führt zum Eintrag.</summary>
    internal sealed class SicherheitsberichtFenster : Dialog
    {
        /// <summary>
        /// Filter value for deferred findings. It is stored in the settings and matched in
        /// FilterAufbauen as a string, just like the BefundArt names used for the other filter
        /// entries.
        /// </summary>
        private const string FilterSpaeter = "Spaeter";

        private readonly Tresor _tresor;
        private readonly Einstellungen _einstellungen;
        private readonly BerichtOptionen _optionen;
        /// <summary>
        /// The caller's save procedure. When it is null, NachAenderung only sets Geaendert.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task<bool>> _speichern;
        private readonly Eintragsliste _liste = new Eintragsliste
        {
            MultiSelect = true, MitAblaufmarke = false, Width = 800, Height = 300, Margin = new Padding(0, 4, 0, 0),
        };
        private readonly TextBox _suche = new TextBox { Width = 240, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 16, 0) };
        private readonly ComboBox _filter = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Anchor = AnchorStyles.Left,
        };
        private readonly Button _zumEintrag;
        private readonly Button _https;
        private readonly Button _webseite;
        private readonly Button _spaeterKnopf;
        private readonly Button _ignorieren;
        private readonly Button _nacheinander;
        private readonly Button _lecks;
        private readonly Button _papierkorb;
        private readonly Label _meldung = Bau.Meldung();
        /// <summary>
        /// Cancelled in OnFormClosing and in Dispose. Its token is handed to the leak check, so a
        /// running check stops when the window closes.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _abbruch = new System.Threading.CancellationTokenSource();
        private readonly ContextMenuStrip _kontext = new ContextMenuStrip { ShowItemToolTips = true };
        /// <summary>
        /// Keys (Befund.Schluessel) of deferred findings. They are loaded from the settings, pruned
        /// in Fuellen and saved in sorted order by SpaeterMerken.
        /// </summary>
        private readonly HashSet<string> _spaeter;
        /// <summary>
        /// Kennung mapped to the password fingerprint that was current when the leak count was
        /// taken. AktuelleLecks compares it with the current fingerprint.
        /// </summary>
        private readonly Dictionary<string, string> _leckStand = new Dictionary<string, string>();
        /// <summary>
        /// Random HMAC key created once per window, so fingerprints can only be compared within
        /// this instance. Dispose zeroes it.
        /// </summary>
        private readonly byte[] _abdruckSchluessel = new byte[32];
        private List<Befund> _alle = new List<Befund>();
        /// <summary>
        /// Null means no leak results exist, whether from a check here or from LecksUebernehmen.
        /// The summary line and the pruning of deferred keys depend on this.
        /// </summary>
        private Dictionary<string, long> _datenlecks;
        private Func<bool> _nochOffen = () => true;
        /// <summary>
        /// _beschaeftigt blocks actions while one is running. _fuellt stops the filter's change
        /// handler from calling Anzeigen while FilterAufbauen rebuilds the filter. _freigegeben
        /// stops Dispose from running its cleanup twice. _speichert makes OnFormClosing refuse to
        /// close during a save.
        /// </summary>
        private bool _beschaeftigt, _fuellt, _freigegeben, _speichert;

        public SicherheitsberichtFenster(Tresor tresor, Einstellungen einstellungen)
            : this(tresor, einstellungen, null)
        {
        }

        /// <param name="speichern">
        /// Was geschieht, wenn hier, in „Nacheinander abarbeiten“ oder beim Papierkorb eine Änderung am Tresor gemacht wurde.
        /// Ohne Angabe (Aufruf aus Tests) merkt der Bericht nur, dass geändert wurde.
        /// </param>
        public SicherheitsberichtFenster(Tresor tresor, Einstellungen einstellungen, Func<System.Threading.Tasks.Task<bool>> speichern)
        {
            _tresor = tresor;
            _einstellungen = einstellungen;
            _speichern = speichern;
            // Fills the fingerprint key with cryptographically random bytes before Abdruck can
            // first be called, either through Fuellen or through LecksUebernehmen.
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(_abdruckSchluessel);
            _optionen = new BerichtOptionen
            {
                AlterGrenzeTage = einstellungen.AlterGrenzeTage,
                AblaufVorlaufTage = einstellungen.AblaufVorlaufTage,
            };
            // Copying into a HashSet removes duplicate keys from the settings. A null list in the
            // settings becomes an empty set.
            _spaeter = new HashSet<string>(einstellungen.BerichtSpaeter ?? new List<string>());
            // By default the entry opens modally in EintragDialog. Callers read the DialogResult:
            // OK means saved, Abort means move to the trash, and Nacheinander also handles Ignore
            // (skip) and Retry (later).
            EintragOeffnen = (b, hinweis) =>
            {
                using (var dlg = new EintragDialog(_tresor, b.Eintrag, b.Eintrag.Art, hinweis) { Ablage = Ablage })
                    return dlg.ShowDialog(this);
            };
            Text = "Sicherheitsbericht";
            Hilfeabschnitt = "bericht";

            _liste.Columns.Add(new ColumnHeader { Text = "Eintrag", Width = 160, Tag = "Der Eintrag mit dem Problem. Ein Eintrag kann mehrere Probleme haben. Klick sortiert, ein zweiter Klick dreht die Reihenfolge um." });
            _liste.Columns.Add(new ColumnHeader { Text = "Problem", Width = 110, Tag = "Was auffällt: schwach, doppelt, alt, ohne https, abgelaufen oder in einem Datenleck. Klick sortiert." });
            _liste.Columns.Add(new ColumnHeader { Text = "Hinweis", Width = 290, Tag = "Genauer, was gefunden wurde. Klick sortiert." });
            _liste.Columns.Add(new ColumnHeader { Text = "Lösung", Width = 240, Tag = "Was du tun kannst. „Zum Eintrag …“ öffnet den Eintrag gleich mit den passenden Knöpfen. Klick sortiert." });
            SpaltenFuellen.Anbinden(_liste);
            // A double click behaves the same as the "Zum Eintrag …" button.
            _liste.DoubleClick += async (s, e) => await ZumEintrag();
            _liste.SelectedIndexChanged += (s, e) => Knoepfe();
            _liste.ColumnClick += (s, e) => NachSpalte(e.Column);
            // The sort marker can only be shown once the list handle exists, so the saved column
            // and direction are applied there.
            _liste.HandleCreated += (s, e) => _liste.SortierungZeigen(_einstellungen.BerichtSortSpalte, _einstellungen.BerichtAbsteigend);

            var spalte = Bau.Spalte();
            var hinweis = Bau.Text("Diese Prüfung läuft nur auf deinem Rechner. Passwörter werden dafür im Speicher verglichen, "
                                  + "nichts geht ins Netz und nichts wird protokolliert.", 800);
            Hinweise.SetToolTip(hinweis, "Nur die Prüfung auf Datenlecks nutzt das Netz, und nur, wenn du sie ausdrücklich startest.");
            spalte.Controls.Add(hinweis);

            var sucheLabel = new Label { Text = "Suchen", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0) };
            var zeigenLabel = new Label { Text = "Zeigen", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 8, 0) };
            _suche.TextChanged += (s, e) => Anzeigen();
            _suche.HandleCreated += (s, e) => Bau.CueBanner(_suche, "Eintrag, Webseite oder Problem");
            // FilterAufbauen changes the selected item. Without the _fuellt check that change
            // would call Anzeigen again from inside Anzeigen.
            _filter.SelectedIndexChanged += (s, e) => { if (!_fuellt) Anzeigen(); };
            Hinweise.SetToolTip(sucheLabel, "Grenzt die Liste ein: Mehrere Wörter müssen alle vorkommen, in Eintrag, Webseite, Problem oder Hinweis.");
            Hinweise.SetToolTip(_suche, "Grenzt die Liste ein: Mehrere Wörter müssen alle vorkommen, in Eintrag, Webseite, Problem oder Hinweis.");
            Hinweise.SetToolTip(zeigenLabel, "Zeigt nur eine Art von Problem, mit der Anzahl dahinter. „Später“ zeigt, was du auf später gelegt hast.");
            Hinweise.SetToolTip(_filter, "Zeigt nur eine Art von Problem, mit der Anzahl dahinter. „Später“ zeigt, was du auf später gelegt hast.");
            var filterzeile = Bau.Zeile(sucheLabel, _suche, zeigenLabel, _filter);
            filterzeile.Margin = new Padding(0, 0, 0, 4);
            spalte.Controls.Add(filterzeile);
            spalte.Controls.Add(_liste);
            spalte.Controls.Add(_meldung);
            Hinweise.SetToolTip(_meldung, "Wie viele Probleme der Bericht gefunden hat und wie weit die Prüfung auf Datenlecks ist.");

            _zumEintrag = Bau.Hauptknopf("Zum Eintrag …", async (s, e) => await ZumEintrag());
            Hinweise.SetToolTip(_zumEintrag, "Öffnet den Eintrag mit einem Hinweis, was zu tun ist, und den passenden Knöpfen (Enter, Doppelklick).");
            _https = Bau.Knopf("Auf https umstellen …", async (s, e) => await HttpsUmstellen());
            Hinweise.SetToolTip(_https, "Ändert die Webadresse des Eintrags von http auf https, nach deiner Bestätigung.");
            _webseite = Bau.Knopf("Passwort auf der Webseite ändern", (s, e) => WebseiteAendern());
            Hinweise.SetToolTip(_webseite, "Öffnet die Seite zum Passwortändern (/.well-known/change-password). Viele Seiten leiten dorthin weiter, sonst kommst du auf die Webseite.");
            _spaeterKnopf = Bau.Knopf("Später", (s, e) => SpaeterUmschalten());
            _ignorieren = Bau.Knopf("Im Bericht nicht mehr anzeigen", async (s, e) => await Ignorieren());
            Hinweise.SetToolTip(_ignorieren, "Der Eintrag erscheint nicht mehr im Sicherheitsbericht. Zurücknehmen kannst du das im Eintrag mit dem Haken „Diesen Eintrag im Sicherheitsbericht nicht anzeigen“.");
            _nacheinander = Bau.Knopf("Nacheinander abarbeiten …", async (s, e) => await Nacheinander());
            Hinweise.SetToolTip(_nacheinander, "Öffnet die Einträge der Liste der Reihe nach: Speichern und nächster, Überspringen oder Später. Was auf später liegt, wird ausgelassen.");
            _lecks = Bau.Knopf("Datenlecks prüfen", async (s, e) => await LecksPruefen());
            Hinweise.SetToolTip(_lecks, "Fragt bei Have I Been Pwned, ob deine Passwörter in bekannten Datenlecks stehen. "
                                       + "Gesendet werden nur die ersten 5 Zeichen einer Prüfsumme je Passwort. Nur auf Knopfdruck.");
            _papierkorb = Bau.Knopf("In den Papierkorb", async (s, e) => await PapierkorbGewaehlte());
            // The trash symbol is only set when Bau.Knopf returned a Stilknopf.
            if (_papierkorb is Stilknopf papierkorbKnopf) papierkorbKnopf.Symbol = "delete";
            Hinweise.SetToolTip(_papierkorb, "Legt die gewählten Einträge nach einer Rückfrage in den Papierkorb (Entf), wie „Löschen“ im "
                                            + "Hauptfenster. Dort holst du sie mit „Rückgängig“ zurück.");
            var papierkorbEintrag = new ToolStripMenuItem("In den Papierkorb")
            {
                ShortcutKeyDisplayString = "Entf",
                ToolTipText = "Legt die gewählten Einträge nach einer Rückfrage in den Papierkorb (Entf), wie „Löschen“ im "
                              + "Hauptfenster. Dort holst du sie mit „Rückgängig“ zurück.",
            };
            papierkorbEintrag.Click += async (s, e) => await PapierkorbGewaehlte();
            _kontext.Items.Add(papierkorbEintrag);
            _kontext.Opening += (s, e) =>
            {
                Oberflaeche.MenueSkalieren(_kontext);
                // The context menu does not open when no row is selected or while an action is
                // running.
                e.Cancel = _liste.SelectedItems.Count == 0 || _beschaeftigt;
            };
            _liste.ContextMenuStrip = _kontext;
            _liste.KeyDown += async (s, e) =>
            {
                // Only plain Delete triggers the trash. Delete combined with Shift, Ctrl or Alt is
                // ignored, and SuppressKeyPress keeps the key from being processed further.
                if (e.KeyCode != Keys.Delete || e.Modifiers != Keys.None) return;
                e.SuppressKeyPress = true;
                await PapierkorbGewaehlte();
            };
            var schliessen = Bau.Knopf("Schließen", null);
            // DialogResult.Cancel closes the dialog, but OnFormClosing can still refuse while a
            // save is running.
            schliessen.DialogResult = DialogResult.Cancel;
            Hinweise.SetToolTip(schliessen, "Schließt den Bericht.");

            var aktionen = Bau.Zeile(_zumEintrag, _https, _webseite, _spaeterKnopf, _ignorieren);
            aktionen.Margin = new Padding(0, 12, 0, 0);
            var gruppe = Bau.Zeile(_papierkorb, _nacheinander, _lecks, schliessen);
            gruppe.Margin = new Padding(0, 8, 0, 0);
            spalte.Controls.Add(aktionen);
            spalte.Controls.Add(gruppe);
            // Initial Enter target. Knoepfe switches it to the https button when that is the main
            // action.
            AcceptButton = _zumEintrag;
            CancelButton = schliessen;
            Controls.Add(spalte);
            GroesseAenderbar("Sicherheitsbericht", spalte, _liste, hinweis, _meldung);
            Neutral();
            // The first fill runs before the handle exists, so Anzeigen skips EnsureVisible at
            // this point.
            Fuellen();
        }

        /// <summary>Der Eintrag, dessen Befund der Bericht geöffnet hat; ohne Auswahl null.</summary>
        public Eintrag Ausgewaehlt { get; private set; }

        /// <summary>Wurde ein Eintrag geändert; der Aufrufer speichert dann den Tresor.</summary>
        public bool Geaendert { get; private set; }

        // -------------- Aufbau (für Tests und den Ablauf) --------------

        /// <summary>Alle Befunde, die der letzte Lauf des Sicherheitsberichts gefunden hat.</summary>
        internal IReadOnlyList<Befund> AlleBefunde => _alle;

        /// <summary>Anzahl der angezeigten Zeilen.</summary>
        internal int Anzahl => _liste.Items.Count;

        /// <summary>Die Meldung unter der Liste.</summary>
        internal string MeldungText => _meldung.Text;

        /// <summary>Schaltet die Auswahl auf die angezeigte Zeile um, wie ein Klick.</summary>
        internal void Waehle(int index)
        {
            // Clears every selection first, so exactly one row ends up selected, as with a plain
            // click. An index outside the list throws from the ListView indexer.
            foreach (ListViewItem zeile in _liste.Items) zeile.Selected = false;
            _liste.Items[index].Selected = true;
        }

        /// <summary>Die angezeigten Befunde, in der gezeigten Reihenfolge.</summary>
        internal List<Befund> Befunde => _liste.Items.Cast<ListViewItem>().Select(z => (Befund)z.Tag).ToList();

        internal TextBox SucheFeld => _suche;
        internal ComboBox FilterFeld => _filter;

        /// <summary>Öffnet einen Eintrag mit dem Hinweis zum Befund. Vorgabe ist der Eintragsdialog; Tests setzen ein
        /// eigenes Ergebnis.</summary>
        internal Func<Befund, Befundhinweis, DialogResult> EintragOeffnen;
        /// <summary>Legt die Einträge in den Papierkorb, wie Entf im Hauptfenster. Ohne Angabe (Aufruf aus Tests) löscht
        /// der Bericht die Einträge im Tresor und speichert danach wie bei jeder anderen Änderung.</summary>
        internal Func<IReadOnlyList<Eintrag>, System.Threading.Tasks.Task<bool>> InPapierkorb;
        /// <summary>Stellt fest, ob das Hauptfenster noch einen entsperrten Tresor hat. Offen, wenn der Bericht ohne
        /// Hauptfenster läuft.</summary>
        internal Func<bool> NochOffen
        {
            get => _nochOffen;
            // Assigning null restores the default that always reports the vault as open.
            set => _nochOffen = value ?? (() => true);
        }

        /// <summary>Übernimmt die Datenleck-Funde einer früheren Prüfung für Einträge, die seitdem nicht geändert wurden,
        /// und füllt den Bericht neu.</summary>
        internal void LecksUebernehmen(IDictionary<string, long> lecks, IDictionary<string, DateTime> stand)
        {
            // Replaces any earlier leak results. A count is only adopted when the stored check
            // time equals the entry's GeaendertAm exactly. Example: lecks[K]=3 and stand[K]=T with
            // GeaendertAm=T keeps 3; if K was edited after T, it is dropped. Entries without a
            // password get no fingerprint and are skipped. The fingerprint is taken now, so later
            // edits made here are detected.
            if (lecks == null || stand == null) return;
            _datenlecks = new Dictionary<string, long>();
            _leckStand.Clear();
            foreach (var e in _tresor.Eintraege())
            {
                if (!lecks.TryGetValue(e.Kennung, out var anzahl) || !stand.TryGetValue(e.Kennung, out var geprueft)
                    || geprueft != e.GeaendertAm) continue;
                var abdruck = Abdruck(e);
                if (abdruck == null) continue;
                _datenlecks[e.Kennung] = anzahl;
                _leckStand[e.Kennung] = abdruck;
            }
            Fuellen();
        }

        /// <summary>Sagt, ob der Bericht nicht mehr weiterarbeiten darf. Nach einer Rückfrage kann das Hauptfenster in der
        /// Zwischenzeit gesperrt oder beendet sein; dann wird der Bericht geschlossen, weil sein Tresor weg ist, und
        /// die nachbereitende Bearbeitung bricht ohne Änderung ab.</summary>
        private bool Weg()
        {
            // A disposed window stops at once. If the main window still has the vault open, work
            // continues; otherwise this window closes itself and true tells the caller to stop
            // without changing anything.
            if (IsDisposed) return true;
            if (NochOffen()) return false;
            Close();
            return true;
        }

        /// <summary>Die Zwischenablage, die der Eintragsdialog nutzt.</summary>
        internal Zwischenablage Ablage { get; set; }

        internal static string ArtText(BefundArt art) => BerichtHilfen.ArtText(art);

        /// <summary>
        /// Null when no row or several rows are selected, so actions on a single finding do nothing
        /// during a multi-selection.
        /// </summary>
        private Befund Gewaehlt => _liste.SelectedItems.Count == 1 ? (Befund)_liste.SelectedItems[0].Tag : null;
        /// <summary>
        /// Offers the change-password address only for findings that concern the password, and the
        /// https address only for KeinHttps findings; otherwise both stay null.
        /// </summary>
        private static Befundhinweis Hinweis(Befund b, string fortschritt, bool nacheinander)
        {
            var adresse = b.Eintrag.Webseite;
            return new Befundhinweis
            {
                Text = BerichtHilfen.Streifen(b),
                Fortschritt = fortschritt,
                Nacheinander = nacheinander,
                Erzeugen = b.BetrifftPasswort,
                AenderungsAdresse = b.BetrifftPasswort ? Sicherheitsbericht.AenderungsAdresse(adresse) : null,
                HttpsAdresse = b.Art == BefundArt.KeinHttps ? Sicherheitsbericht.HttpsAdresse(adresse) : null,
            };
        }

        /// <summary>Schaltet die Oberfläche während einer Änderung an einem Eintrag um. Ein zweiter Klick mitten in
        /// einem gerade geöffneten Eintrag könnte sonst auf einen veralteten Befund losgehen.</summary>
        private void Beschaeftigt(bool an)
        {
            _beschaeftigt = an;
            // After disposal the buttons are gone, so Knoepfe is skipped.
            if (!IsDisposed) Knoepfe();
        }

        /// <summary>Speichert den Tresor nach einer Änderung mit dem Verfahren des Aufrufers. Ohne Verfahren merkt der
        /// Bericht nur, dass geändert wurde.</summary>
        private async System.Threading.Tasks.Task NachAenderung()
        {
            if (_speichern == null) { Geaendert = true; return; }
            // While the save runs, OnFormClosing refuses to close. The finally block resets the
            // flag even if the save throws.
            _speichert = true;
            try { await _speichern(); }
            finally { _speichert = false; }
        }

        // -------------- Bedienschritte --------------

        internal async System.Threading.Tasks.Task ZumEintrag()
        {
            // Needs exactly one selected row, no running action and a vault that is still open.
            var b = Gewaehlt;
            if (b == null || _beschaeftigt || Weg()) return;
            Beschaeftigt(true);
            DialogResult ergebnis;
            try
            {
                // Set before the dialog opens so the caller can read which entry was opened.
                // PapierkorbLegen clears it again if that entry goes to the trash.
                Ausgewaehlt = b.Eintrag;
                ergebnis = EintragOeffnen(b, Hinweis(b, null, false));
                if (Weg()) return;
                // OK saves the changes, Abort moves the entry to the trash, and every other result
                // leaves the vault unchanged.
                if (ergebnis == DialogResult.OK)
                    await NachAenderung();
                else if (ergebnis == DialogResult.Abort)
                    await PapierkorbLegen(new[] { b.Eintrag });
                if (Weg()) return;
            }
            finally { Beschaeftigt(false); }
            // Runs after the busy flag is cleared, because Anzeigen only rewrites the summary line
            // when not busy. GelegtMelden then puts the trash note in front of it.
            Fuellen();
            if (ergebnis == DialogResult.Abort) GelegtMelden(new[] { b.Eintrag });
        }

        /// <summary>„In den Papierkorb“: nach einer Sammelrückfrage aller gewählten Einträge. Sie verschwinden aus dem
        /// Hauptfenster und aus diesem Bericht; die Rückholung bietet das Hauptfenster unter „Bearbeiten“ > „Rückgängig“.</summary>

        internal async System.Threading.Tasks.Task PapierkorbGewaehlte()
        {
            if (_beschaeftigt || Weg()) return;
            // An entry with several findings shows up in several rows. Grouping by Element keeps
            // one Eintrag per vault element. Example: rows "schwach" and "alt" of the same entry
            // give one entry to move.
            var eintraege = _liste.SelectedItems.Cast<ListViewItem>()
                .Select(z => ((Befund)z.Tag).Eintrag).GroupBy(e => e.Element)
                .Select(g => g.First()).ToList();
            if (eintraege.Count == 0) return;
            Beschaeftigt(true);
            try
            {
                // Declining returns inside the try, so the finally block still clears the busy
                // flag.
                if (!HauptFenster.PapierkorbFragen(this, eintraege, Text)) return;
                if (Weg()) return;
                await PapierkorbLegen(eintraege);
                if (Weg()) return;
            }
            finally { Beschaeftigt(false); }
            Fuellen();
            GelegtMelden(eintraege);
        }

        /// <summary>Die Datenleck-Funde der Einträge, deren Passwort seit der Prüfung gleich geblieben ist; ohne Prüfung
        /// null.</summary>
        private Dictionary<string, long> AktuelleLecks()
        {
            // Null (never checked) is different from an empty dictionary (checked, nothing to
            // keep). Only entries whose current fingerprint equals the stored one keep their
            // count, so a changed password removes its leak finding.
            if (_datenlecks == null) return null;
            var aktuell = new Dictionary<string, long>();
            foreach (var e in _tresor.Eintraege())
            {
                if (_datenlecks.TryGetValue(e.Kennung, out var anzahl) && _leckStand.TryGetValue(e.Kennung, out var abdruck)
                    && Abdruck(e) == abdruck) aktuell[e.Kennung] = anzahl;
            }
            return aktuell;
        }

        /// <summary>Ruft den Bericht neu auf und zeigt ihn. Ist die Auswahl nicht mehr da, steht eine benachbarte Zeile an ihrer Stelle.</summary>

        internal void Fuellen()
        {
            // The current UTC time is passed on to the report; from the age and expiry options,
            // age and expiry findings are worked out against it.
            _alle = Sicherheitsbericht.Erstellen(_tresor, _optionen, DateTime.UtcNow, AktuelleLecks());
            var vorhanden = new HashSet<string>(_alle.Select(b => b.Schluessel));
            // Drops deferred keys whose finding no longer exists. Keys ending in "|Datenleck" are
            // kept while there are no leak results, because those findings cannot appear without
            // them. Example: "X|Datenleck" survives until a check runs in which X no longer leaks.
            // Settings are saved only if something was removed.
            if (_spaeter.RemoveWhere(k => !vorhanden.Contains(k) && (_datenlecks != null || !k.EndsWith("|" + BefundArt.Datenleck, StringComparison.Ordinal))) > 0)
                SpaeterMerken();
            Anzeigen();
        }

        /// <summary>Der Abdruck des hinterlegten Passworts, fuer den Abgleich ohne neuen Aufruf.</summary>
        private string Abdruck(Eintrag e)
        {
            // Returns null for an empty password, so entries without one never get a leak
            // fingerprint. The plaintext bytes are zeroed in finally, even if hashing fails.
            using (var pw = e.LiesGeschuetzt("Password"))
            {
                if (pw.IstLeer) return null;
                var wert = pw.KlarBytes();
                try
                {
                    using (var hmac = new HMACSHA256(_abdruckSchluessel))
                        return Convert.ToBase64String(hmac.ComputeHash(wert));
                }
                finally { Array.Clear(wert, 0, wert.Length); }
            }
        }

        private void Anzeigen()
        {
            // Remembers the selected finding key and the first selected index so the selection can
            // be restored after the rebuild.
            var vorher = Gewaehlt?.Schluessel;
            int alterIndex = _liste.SelectedIndices.Count > 0 ? _liste.SelectedIndices[0] : 0;

            // Takes the current filter choice. On the first fill nothing is selected yet, so the
            // saved filter is used, and if none is saved, the empty value meaning all problems.
            var filter = _filter.SelectedItem is FilterWahl wahl ? wahl.Wert : _einstellungen.BerichtFilter ?? string.Empty;
            FilterAufbauen(filter);

            // FilterAufbauen always leaves an item selected, falling back to the first one, so
            // SelectedItem is a FilterWahl here.
            var folge = ((FilterWahl)_filter.SelectedItem).Wert;
            // Filters by the chosen kind or deferral, the search text and the deferred set, then
            // sorts by the saved column and direction.
            var zeigen = BerichtHilfen.Ordnen(_alle.Where(b => BerichtHilfen.Passt(b, folge, _suche.Text, _spaeter)),
                _einstellungen.BerichtSortSpalte, _einstellungen.BerichtAbsteigend, _spaeter);

            // BeginUpdate and EndUpdate stop the list from redrawing for every added row.
            _liste.BeginUpdate();
            _liste.Items.Clear();
            foreach (var b in zeigen)
            {
                // The row's Tag holds the Befund, which Gewaehlt, Befunde and the trash action
                // read back.
                var zeile = new ListViewItem(string.IsNullOrEmpty(b.Eintrag.Titel) ? "(ohne Titel)" : b.Eintrag.Titel) { Tag = b };
                zeile.SubItems.Add(BerichtHilfen.ArtText(b.Art) + (_spaeter.Contains(b.Schluessel) ? " (später)" : ""));
                zeile.SubItems.Add(b.Text);
                zeile.SubItems.Add(BerichtHilfen.Loesung(b));
                zeile.ToolTipText = b.Text + "\n" + BerichtHilfen.Loesung(b);
                _liste.Items.Add(zeile);
            }
            _liste.EndUpdate();
            // Counts distinct entries by Kennung. Example: three findings on two entries give "3
            // Probleme bei 2 Einträgen."
            var eintraege = _alle.Select(b => b.Eintrag.Kennung).Distinct().Count();
            // While an action is busy the current text, such as the leak check progress, is left
            // in place.
            if (!_beschaeftigt)
            {
                var zeile = _alle.Count == 0 ? "Keine Auffälligkeiten gefunden."
                    : _alle.Count + (_alle.Count == 1 ? " Problem bei " : " Probleme bei ") + eintraege + (eintraege == 1 ? " Eintrag." : " Einträgen.");
                if (zeigen.Count != _alle.Count) zeile += " Gezeigt: " + zeigen.Count + ".";
                if (_spaeter.Count > 0) zeile += " Auf später gelegt: " + _spaeter.Count + ".";
                if (_alle.Count > 0 && _datenlecks == null) zeile += " Datenlecks sind noch nicht geprüft.";
                _meldung.Text = zeile;
            }

            if (_liste.Items.Count > 0)
            {
                var zeile = vorher == null
                    ? null : _liste.Items.Cast<ListViewItem>().FirstOrDefault(z => ((Befund)z.Tag).Schluessel == vorher);
                // If the earlier finding is gone, the row at the old position is selected, clamped
                // to the list. Example: old index 5 with only 3 rows left selects index 2.
                if (zeile == null) zeile = _liste.Items[Math.Min(alterIndex, _liste.Items.Count - 1)];
                zeile.Selected = true;
                zeile.Focused = true;
                // EnsureVisible is skipped until the list has a handle.
                if (_liste.IsHandleCreated) zeile.EnsureVisible();
            }
            Knoepfe();
        }

        private void FilterAufbauen(string gewaehlt)
        {
            // Makes the filter's SelectedIndexChanged handler skip Anzeigen while items are
            // cleared and reselected.
            _fuellt = true;
            try
            {
                _filter.BeginUpdate();
                _filter.Items.Clear();
                _filter.Items.Add(new FilterWahl { Wert = string.Empty, Text = "Alle Probleme (" + _alle.Count + ")" });
                foreach (BefundArt art in Enum.GetValues(typeof(BefundArt)))
                {
                    var anzahl = _alle.Count(b => b.Art == art);
                    // Kinds without findings are hidden, except the current choice. A filter whose
                    // last finding vanished stays selected and shows "(0)" instead of jumping to
                    // "Alle".
                    if (anzahl > 0 || art.ToString() == gewaehlt)
                        _filter.Items.Add(new FilterWahl { Wert = art.ToString(), Text = ArtText(art) + " (" + anzahl + ")" });
                }
                // Counts only deferred keys whose finding exists now, not every key in the set.
                var spaeter = _alle.Count(b => _spaeter.Contains(b.Schluessel));
                if (spaeter > 0 || gewaehlt == FilterSpaeter)
                    _filter.Items.Add(new FilterWahl { Wert = FilterSpaeter, Text = "Später (" + spaeter + ")" });
                // Falls back to the first item, "Alle Probleme", when the wanted value is no
                // longer listed.
                var wahl = _filter.Items.Cast<FilterWahl>().FirstOrDefault(f => f.Wert == gewaehlt) ?? (FilterWahl)_filter.Items[0];
                _filter.SelectedItem = wahl;
                _filter.EndUpdate();
            }
            finally { _fuellt = false; }
        }

        /// <summary>
        /// Filter item. Wert is an empty string for all problems, a BefundArt name, or
        /// FilterSpaeter, and ToString supplies the text the ComboBox displays.
        /// </summary>
        internal sealed class FilterWahl
        {
            public string Wert;
            public string Text;
            public override string ToString() => Text;
        }

        internal void NachSpalte(int spalte)
        {
            // Clicking the same column again flips the direction, and a new column starts
            // ascending. Both are kept in the settings object, which OnFormClosing saves.
            if (_einstellungen.BerichtSortSpalte == spalte)
                _einstellungen.BerichtAbsteigend = !_einstellungen.BerichtAbsteigend;
            else
            {
                _einstellungen.BerichtSortSpalte = spalte;
                _einstellungen.BerichtAbsteigend = false;
            }
            _liste.SortierungZeigen(_einstellungen.BerichtSortSpalte, _einstellungen.BerichtAbsteigend);
            Anzeigen();
        }

        private void Neutral() => _meldung.ForeColor = SystemColors.ControlText;
        private void Fehlerfarbe() => _meldung.ForeColor = Farbschema.Farbe(Color.Firebrick);

        private void EinstellungenMerken()
        {
            // IO and access errors are only logged so the report keeps working. Other exceptions
            // propagate.
            try { _einstellungen.Speichern(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Protokoll.Fehler("Einstellungen speichern", ex); }
        }

        private void SpaeterMerken()
        {
            // Ordinal sorting gives the stored list a stable order no matter how the set
            // enumerates.
            _einstellungen.BerichtSpaeter = _spaeter.OrderBy(k => k, StringComparer.Ordinal).ToList();
            EinstellungenMerken();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a save is running and the main window is still open, closing is refused with a
            // note. If the main window is gone, the window closes anyway.
            if (_speichert && _nochOffen())
            {
                e.Cancel = true;
                Neutral();
                _meldung.Text = "Einen Moment, die Änderung wird gerade gespeichert.";
                base.OnFormClosing(e);
                return;
            }
            // Stops a running leak check before the settings are written.
            _abbruch.Cancel();
            _einstellungen.BerichtFilter = _filter.SelectedItem is FilterWahl wahl ? wahl.Wert : string.Empty;
            // With leak results in this window no keys are passed. Without them, the leak keys
            // already known from the settings are passed on to Gesehen together with the current
            // findings.
            var datenlecks = _datenlecks != null ? (IEnumerable<string>)Array.Empty<string>()
                : (_einstellungen.BerichtBekannt ?? new List<string>()).Where(k => k.EndsWith("|" + BefundArt.Datenleck, StringComparison.Ordinal));
            BerichtHilfen.Gesehen(_einstellungen, _alle, DateTime.UtcNow, datenlecks);
            EinstellungenMerken();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The cleanup runs only once. The fingerprint key is zeroed so no fingerprint can be
            // recomputed afterwards.
            if (disposing && !_freigegeben)
            {
                _freigegeben = true;
                _abbruch.Cancel();
                _abbruch.Dispose();
                _kontext.Dispose();
                Array.Clear(_abdruckSchluessel, 0, _abdruckSchluessel.Length);
            }
            base.Dispose(disposing);
        }

        private void Knoepfe()
        {
            var gewaehlt = Gewaehlt;
            var eins = gewaehlt != null && !_beschaeftigt;
            _zumEintrag.Enabled = eins;
            _ignorieren.Enabled = eins;
            _spaeterKnopf.Enabled = eins;
            // The https button is shown only for a KeinHttps finding whose address can be
            // converted. Being enabled still requires a single selection and an idle window.
            var https = gewaehlt?.Art == BefundArt.KeinHttps
                && Sicherheitsbericht.HttpsAdresse(gewaehlt.Eintrag.Webseite) != null;
            _https.Visible = https;
            _https.Enabled = eins;
            _webseite.Visible = gewaehlt != null && gewaehlt.BetrifftPasswort
                && Sicherheitsbericht.AenderungsAdresse(gewaehlt.Eintrag.Webseite) != null;
            _webseite.Enabled = eins;
            // When https applies, its button becomes the main action and the Enter target, and
            // "Zum Eintrag" becomes a secondary button.
            Bau.Art(_https, https ? Knopfart.Hauptaktion : Knopfart.Neben);
            Bau.Art(_zumEintrag, https ? Knopfart.Neben : Knopfart.Hauptaktion);
            AcceptButton = https ? _https : _zumEintrag;
            var spaeter = gewaehlt != null && _spaeter.Contains(gewaehlt.Schluessel);
            _spaeterKnopf.Text = spaeter ? "Wieder nach vorn" : "Später";
            Hinweise.SetToolTip(_spaeterKnopf, spaeter
                ? "Holt das Problem aus „Später“ zurück: Es steht wieder in der Reihe und wird beim Abarbeiten geöffnet."
                : "Legt das Problem auf später: Es bleibt im Bericht, steht hinten und wird beim Abarbeiten ausgelassen.");
            // Enabled if at least one displayed row is not deferred, since Nacheinander leaves
            // deferred findings out.
            _nacheinander.Enabled = !_beschaeftigt && _liste.Items.Cast<ListViewItem>()
                .Any(z => !_spaeter.Contains(((Befund)z.Tag).Schluessel));
            _lecks.Enabled = !_beschaeftigt;
            // Unlike the single-finding buttons, the trash button works with any non-empty
            // selection.
            _papierkorb.Enabled = !_beschaeftigt && _liste.SelectedItems.Count > 0;
        }

        private async System.Threading.Tasks.Task PapierkorbLegen(IReadOnlyList<Eintrag> eintraege)
        {
            // Clears Ausgewaehlt when its element is among those going to the trash, so the caller
            // is not handed a removed entry. Elements are compared by reference.
            if (Ausgewaehlt != null && eintraege.Any(e => ReferenceEquals(e.Element, Ausgewaehlt.Element))) Ausgewaehlt = null;
            // Without an InPapierkorb callback the entries are deleted from the vault directly and
            // then saved like any other change.
            if (InPapierkorb == null)
            {
                foreach (var e in eintraege) _tresor.Loeschen(e);
                await NachAenderung();
                return;
            }
            // Keeps the window from closing while the callback runs, as in NachAenderung.
            _speichert = true;
            try { await InPapierkorb(eintraege); }
            finally { _speichert = false; }
        }

        private void GelegtMelden(IReadOnlyList<Eintrag> eintraege)
        {
            // The note appears only when every given entry is actually in the vault's trash and
            // the window still exists.
            if (IsDisposed || !eintraege.All(_tresor.IstImPapierkorb)) return;
            Neutral();
            // Uses the singular with the title for one entry and the plural with the count
            // otherwise, and goes in front of the existing summary.
            _meldung.Text = (eintraege.Count == 1 ? "„" + eintraege[0].Titel + "“ liegt"
                                 : eintraege.Count + " Einträge liegen")
                + " im Papierkorb. Im Hauptfenster holst du " + (eintraege.Count == 1 ? "ihn" : "sie") + " mit „Rückgängig“ zurück. "
                + _meldung.Text;
        }

        internal async System.Threading.Tasks.Task HttpsUmstellen()
        {
            var b = Gewaehlt;
            // Needs a single KeinHttps finding, no running action and a vault that is still open.
            if (b == null || b.Art != BefundArt.KeinHttps || _beschaeftigt || Weg()) return;
            var neu = Sicherheitsbericht.HttpsAdresse(b.Eintrag.Webseite);
            // Stops when no https form of the address can be derived.
            if (neu == null) return;
            Beschaeftigt(true);
            try
            {
                var frage = "Die Webadresse von „" + b.Eintrag.Titel + "“ auf https umstellen?\n\n"
                    + "Bisher: " + b.Eintrag.Webseite.Trim() + "\nNeu: " + neu + "\n\n"
                    + "Öffne die Seite danach einmal. Lädt sie nicht, holst du im Eintrag über „Verlauf …“ die alte Adresse zurück.";
                if (HauptFenster.Rueckfrage(this, frage, "Auf https umstellen", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (Weg()) return;
                // Called before the URL field is set. The question above points the user to the
                // entry's "Verlauf …" to restore the old address.
                b.Eintrag.AenderungBeginnen();
                b.Eintrag.SetzeFeld("URL", neu);
                Ausgewaehlt = b.Eintrag;
                await NachAenderung();
                if (Weg()) return;
            }
            finally { Beschaeftigt(false); }
            Fuellen();
            // Fuellen rewrote the summary after the busy flag was cleared, and the success note
            // goes in front of it.
            _meldung.Text = "„" + b.Eintrag.Titel + "“ nutzt jetzt https. " + _meldung.Text;
        }

        internal void WebseiteAendern()
        {
            var b = Gewaehlt;
            var adresse = b == null ? null : Sicherheitsbericht.AenderungsAdresse(b.Eintrag.Webseite);
            if (adresse == null) return;
            // A non-null return from Webstart.Oeffnen replaces the default instruction text shown
            // below.
            var meldung = Webstart.Oeffnen(this, Webstart.KennungFuer(b.Eintrag), adresse);
            Neutral();
            _meldung.Text = meldung
                ?? "Die Webseite ist geöffnet. Ändere dort das Passwort, dann trage das neue mit „Zum Eintrag …“ hier ein.";
        }

        internal void SpaeterUmschalten()
        {
            var b = Gewaehlt;
            if (b == null || _beschaeftigt) return;
            // Toggles deferral: when the key was not there to remove, it is added.
            if (!_spaeter.Remove(b.Schluessel)) _spaeter.Add(b.Schluessel);
            SpaeterMerken();
            Anzeigen();
        }

        internal async System.Threading.Tasks.Task Ignorieren()
        {
            var b = Gewaehlt;
            if (b == null || _beschaeftigt || Weg()) return;
            Beschaeftigt(true);
            try
            {
                // Marks the entry for the report to leave out, saves, and then refills the list
                // from a fresh report.
                b.Eintrag.BerichtIgnorieren = true;
                await NachAenderung();
                if (Weg()) return;
            }
            finally { Beschaeftigt(false); }
            Fuellen();
        }

        /// <summary>Öffnet die Einträge der Liste der Reihe nach im Eintragsdialog: Speichern und Überspringen gehen zum
        /// nächsten, „Später“ legt den Befund auf später, der Papierkorb nimmt den Eintrag heraus, alles andere beendet.
        /// Die Reihe steht zu Beginn fest; erledigt ist, was im Bericht nicht mehr vorkommt.</summary>
        internal async System.Threading.Tasks.Task Nacheinander()
        {
            if (_beschaeftigt || Weg()) return;
            // The queue is fixed at the start from the displayed order: current search and filter,
            // deferred keys removed, duplicates dropped.
            var reihe = Befunde.Select(b => b.Schluessel).Where(k => !_spaeter.Contains(k)).Distinct().ToList();
            if (reihe.Count == 0)
            {
                Neutral();
                _meldung.Text = "Hier ist nichts abzuarbeiten. Was auf später liegt, holst du mit „Wieder nach vorn“ zurück.";
                return;
            }
            // Keys already handled in this run (saved, skipped or trashed). They are not offered
            // again even if their finding remains.
            var erledigtOderWeiter = new HashSet<string>();
            var erledigt = 0;
            Beschaeftigt(true);
            try
            {
                while (true)
                {
                    // The report is rebuilt every round so edits show up immediately. When a key
                    // occurs more than once, its first finding is used.
                    var jetzt = Sicherheitsbericht.Erstellen(_tresor, _optionen, DateTime.UtcNow, AktuelleLecks())
                        .GroupBy(b => b.Schluessel).ToDictionary(g => g.Key, g => g.First());
                    // Done means the key is no longer in the report. Example: a queue of 4 keys
                    // with one finding fixed gives "1 von 4 erledigt".
                    erledigt = reihe.Count(k => !jetzt.ContainsKey(k));
                    // The next key is the first one in the queue that still has a finding, was not
                    // handled in this run and is not deferred; when there is none, the loop ends.
                    var naechste = reihe.FirstOrDefault(k => jetzt.ContainsKey(k) && !erledigtOderWeiter.Contains(k) && !_spaeter.Contains(k));
                    if (naechste == null) break;
                    var b = jetzt[naechste];
                    Ausgewaehlt = b.Eintrag;
                    var ergebnis = EintragOeffnen(b, Hinweis(b, erledigt + " von " + reihe.Count + " erledigt", true));
                    if (Weg()) return;
                    // OK and Ignore move on, Retry defers the finding and saves the deferral,
                    // Abort moves the entry to the trash, and any other result ends the run.
                    if (ergebnis == DialogResult.OK)
                    {
                        erledigtOderWeiter.Add(naechste);
                        await NachAenderung();
                    }
                    else if (ergebnis == DialogResult.Ignore)
                        erledigtOderWeiter.Add(naechste);
                    else if (ergebnis == DialogResult.Retry)
                    {
                        _spaeter.Add(naechste);
                        SpaeterMerken();
                    }
                    else if (ergebnis == DialogResult.Abort)
                    {
                        erledigtOderWeiter.Add(naechste);
                        await PapierkorbLegen(new[] { b.Eintrag });
                    }
                    else break;
                    if (Weg()) return;
                    // Refreshes the list between steps. The summary line stays unchanged because
                    // the window is still busy.
                    Fuellen();
                }
            }
            finally { Beschaeftigt(false); }
            // The refill after the busy flag is cleared writes the summary, and the run's result
            // goes in front of it. The count is the one computed in the last round.
            Fuellen();
            Neutral();
            _meldung.Text = "Abarbeiten beendet: " + erledigt + " von " + reihe.Count + " erledigt. " + _meldung.Text;
        }

        /// <summary>Fragt bei Have I Been Pwned nach, ob Passwörter in bekannten Datenlecks stehen, sofern die Prüfung
        /// erlaubt ist. Einträge, die der Bericht nicht anzeigen soll, werden nicht geprüft.</summary>

        internal async System.Threading.Tasks.Task LecksPruefen()
        {
            if (_beschaeftigt) return;
            // Stops when DatenleckLauf.Erlaubt returns false for this window.
            if (!DatenleckLauf.Erlaubt(this)) return;
            // The busy flag is set directly rather than through Beschaeftigt, and the buttons are
            // then updated from it.
            _beschaeftigt = true;
            Knoepfe();
            Neutral();
            _meldung.Text = "Prüfe Passwörter bei Have I Been Pwned …";
            try
            {
                // Entries marked to be left out of the report are not included in the check.
                var pruefen = _tresor.Eintraege().Where(x => !x.BerichtIgnorieren).ToList();
                var ergebnis = await DatenleckLauf.Pruefen(pruefen, _abbruch.Token, (n, m) =>
                {
                    // Progress can arrive after the window was closed, so the label is only
                    // written while it still exists.
                    if (!IsDisposed) _meldung.Text = "Prüfe " + n + " von " + m + " bei Have I Been Pwned …";
                });
                // If the window was disposed while the check was awaited, no results are stored
                // and no controls are touched.
                if (IsDisposed) return;
                Neutral();
                // The new results replace any earlier ones, including those taken over by
                // LecksUebernehmen.
                _datenlecks = ergebnis;
                _leckStand.Clear();
                foreach (var e in pruefen)
                {
                    // Fingerprints are stored only for entries present in the results. Entries
                    // without a password get none, so AktuelleLecks ignores them.
                    var abdruck = ergebnis.ContainsKey(e.Kennung) ? Abdruck(e) : null;
                    if (abdruck != null) _leckStand[e.Kennung] = abdruck;
                }
                // Cleared before Fuellen so Anzeigen refreshes the buttons normally. The summary
                // Anzeigen writes is then replaced by the check result.
                _beschaeftigt = false;
                Fuellen();
                // Example: 10 results of which 2 have a count above zero gives "10 Passwörter
                // geprüft, 2 in Datenlecks gefunden."
                _meldung.Text = ergebnis.Count + " Passwörter geprüft, " + ergebnis.Values.Count(n => n > 0)
                    + " in Datenlecks gefunden.";
            }
            catch (OperationCanceledException) when (_abbruch.IsCancellationRequested) { }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is OperationCanceledException)
            {
                // Reached for HTTP errors and for cancellations that did not come from this
                // window's token. Cancellations caused by closing the window are caught just
                // before this and end without a message.
                _beschaeftigt = false;
                if (!IsDisposed)
                {
                    Fehlerfarbe();
                    _meldung.Text = "Die Prüfung ist fehlgeschlagen: Have I Been Pwned war nicht erreichbar.";
                    Knoepfe();
                }
            }
            finally { _beschaeftigt = false; }
        }
    }
}
