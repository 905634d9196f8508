/*
 * Shows a list of unlock and sign-in events. The events come from the local store only, or, when a
 * usable account exists, from the local store merged with the server's history. Loading starts
 * when the dialog is first shown and again on the refresh button. Laden fills _ereignisse and
 * always ends by calling Fuellen, which filters, sorts and rebuilds the ListView rows. The sort
 * state lives in _spalte and _absteigend and changes only on column header clicks. The status
 * label serves both as the error display and as the empty-list notice, and it is visible only
 * while it has text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Abgleich;

namespace WelraNo.App
{
    /// <summary>
    /// Wer hat sich am Server angemeldet oder den Tresor entsperrt. Pro PC
    /// sofort zu sehen, serverweit nur mit Konto. Steht hier ein Gerät oder
    /// eine IP-Adresse, die man nicht kennt, ist es Zeit, das Hauptpasswort
    /// zu ändern.
    /// </summary>
    internal sealed class AnmeldeverlaufDialog : Dialog
    {
        /// <summary>
        /// These are the indices of the ListView columns. They must match the order of the
        /// Columns.Add calls in the constructor, because Sortiert maps each index to the value
        /// shown in that column.
        /// </summary>
        private const int SpalteZeit = 0;
        private const int SpalteGeraet = 1;
        private const int SpalteArt = 2;
        private const int SpalteOrt = 3;
        private const int SpalteErgebnis = 4;

        private readonly IVerlaufAblage _ablage;
        private readonly KontoDaten _konto;
        private readonly Func<string, ServerVerbindung> _verbindung;

        private readonly ListView _liste = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            ShowItemToolTips = true,
            Width = 860,
            Height = 260,
            Margin = new Padding(0, 4, 0, 0),
        };

        private readonly CheckBox _nurFehlschlaege = new CheckBox
        {
            Text = "Nur Fehlschl\u00E4ge",
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(0, 8, 16, 0),
        };

        private readonly Label _meldung = Bau.Meldung();
        private readonly Button _aktualisieren;

        /// <summary>
        /// Holds the loaded events, unfiltered and unsorted. Fuellen derives the visible rows from
        /// this list on every filter or sort change without reloading.
        /// </summary>
        private IReadOnlyList<AnmeldeEreignis> _ereignisse = new List<AnmeldeEreignis>();
        /// <summary>
        /// Holds the sort column index and direction. The starting state of 0 and true means sorted
        /// by time, newest first.
        /// </summary>
        private int _spalte;
        private bool _absteigend = true;
        /// <summary>
        /// Set while Laden runs, so a second click or call during an await returns at once instead
        /// of starting another load.
        /// </summary>
        private bool _laedt;

        public AnmeldeverlaufDialog(IVerlaufAblage ablage, KontoDaten konto, Func<string, ServerVerbindung> verbindung)
        {
            _ablage = ablage ?? throw new ArgumentNullException("ablage");
            // An account without a token or a server counts as no account. The rest of the class
            // therefore only tests _konto for null to choose between local-only and server mode.
            _konto = konto != null && !string.IsNullOrEmpty(konto.Token) && !string.IsNullOrEmpty(konto.Server)
                ? konto
                : null;
            _verbindung = verbindung;
            Text = "Anmeldeverlauf";
            Hilfeabschnitt = "anmeldeverlauf";

            _liste.Columns.Add("Zeit", 120);
            _liste.Columns.Add("Gerät", 140);
            _liste.Columns.Add("Art", 120);
            _liste.Columns.Add("Ort oder IP-Adresse", 140);
            _liste.Columns.Add("Ergebnis", 330);
            SpaltenFuellen.Anbinden(_liste);
            // e.Column is the zero-based column index, which uses the same numbering as the Spalte
            // constants.
            _liste.ColumnClick += delegate(object s, ColumnClickEventArgs e) { NachSpalteSortieren(e.Column); };

            Hinweise.SetToolTip(_liste,
                "Jede Zeile ist ein Entsperren am Gerät oder eine Anmeldung am Server, die neueste oben." + "\n" +
                "„am Gerät“: am PC oder Handy entsperrt, ohne IP-Adresse. Sonst steht hier die IP-Adresse, " +
                "von der sich jemand am Server angemeldet hat." + "\n" +
                "Fehlschläge sind rot. Ein Klick auf eine Spaltenüberschrift sortiert danach.");

            var spalte = Bau.Spalte();

            var erklaerung = Bau.Text(_konto == null
                ? "Ohne Konto zeigt der Verlauf nur dieses Gerät."
                : "Hier siehst du, wann dein Tresor entsperrt und dein Konto angemeldet wurde, von allen deinen Geräten." +
                  " Kennst du ein Gerät oder eine IP-Adresse nicht, ändere dein Hauptpasswort.", 860);
            Hinweise.SetToolTip(erklaerung,
                "Der Verlauf reicht 90 Tage zurück. Mit Konto kommen die Einträge dieses PCs beim nächsten " +
                "Abgleich auf den Server.");
            spalte.Controls.Add(erklaerung);

            // Toggling the filter only rebuilds the rows from the already loaded events; nothing
            // is fetched again.
            _nurFehlschlaege.CheckedChanged += delegate { Fuellen(); };
            Hinweise.SetToolTip(_nurFehlschlaege,
                "Zeigt nur die Versuche, die nicht geklappt haben, etwa ein falsches Hauptpasswort." + "\n" +
                "So fallen fremde Versuche schneller auf.");
            spalte.Controls.Add(_nurFehlschlaege);

            spalte.Controls.Add(_liste);

            spalte.Controls.Add(_meldung);
            Hinweise.SetToolTip(_meldung, "Was beim Laden passiert ist.");
            _meldung.Visible = false;
            // Keeps the label hidden while it is empty, so Laden and Fuellen only set Text and
            // never touch Visible themselves.
            _meldung.TextChanged += delegate { _meldung.Visible = _meldung.Text.Length > 0; };

            // The handler awaits Laden. Laden disables this button and checks _laedt, so repeated
            // clicks do not start overlapping loads.
            _aktualisieren = Bau.Knopf("Aktualisieren", async delegate { await Laden(); });
            Hinweise.SetToolTip(_aktualisieren, _konto != null
                ? "Holt den Verlauf neu vom Server und liest die Einträge dieses PCs neu."
                : "Liest die Einträge dieses PCs neu.");

            var schliessen = Bau.Hauptknopf("Schlie\u00DFen", null);
            schliessen.DialogResult = DialogResult.Cancel;
            Hinweise.SetToolTip(schliessen, "Schließt das Fenster. Am Verlauf ändert sich nichts.");
            var leiste = Bau.Zeile(schliessen, _aktualisieren);
            leiste.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(leiste);

            // Both Enter and Escape close the dialog, with DialogResult.Cancel set on the button.
            AcceptButton = schliessen;
            CancelButton = schliessen;
            Controls.Add(spalte);
            GroesseAenderbar("Anmeldeverlauf", spalte, _liste, erklaerung, _meldung);
        }

        /// <summary>
        /// These accessors read what the list currently shows after filtering and sorting, not the
        /// loaded events. Zelle and Farbe take a displayed row index, and the ListView throws on an
        /// index outside the current rows.
        /// </summary>
        internal int Anzahl { get { return _liste.Items.Count; } }
        internal string MeldungText { get { return _meldung.Text; } }
        internal bool NurFehlschlaege { get { return _nurFehlschlaege.Checked; } set { _nurFehlschlaege.Checked = value; } }

        internal string Zelle(int zeile, int spalte)
        {
            return _liste.Items[zeile].SubItems[spalte].Text;
        }

        internal Color Farbe(int zeile)
        {
            return _liste.Items[zeile].ForeColor;
        }

        /// <summary>
        /// The override has to be async void. Loading begins only once the window has been shown.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await Laden();
        }

        /// <summary>
        /// Without an account, Laden reads only the local store. With an account, it fetches the
        /// server history and merges it with the local entries; on failure it falls back to the
        /// local entries and shows a message. In every case the finally block rebuilds the rows.
        /// </summary>
        internal async Task Laden()
        {
            if (_laedt) return;
            _laedt = true;
            _aktualisieren.Enabled = false;
            // Resets the label colour, so a red error from an earlier load does not colour a later
            // neutral message.
            _meldung.ForeColor = ForeColor;
            try
            {
                if (_konto == null)
                {
                    _ereignisse = _ablage.Alle();
                    _meldung.Text = string.Empty;
                    // This return still runs the finally block, which clears _laedt and calls
                    // Fuellen, so the local entries appear.
                    return;
                }

                _meldung.Text = "Verbinde mit dem Server \u2026";
                IReadOnlyList<AnmeldeEreignis> server = null;
                string fehler = null;
                try
                {
                    // A connection is created for each load and disposed after the fetch. The
                    // account token is set on it before Verlauf is called.
                    using (var verbindung = _verbindung(_konto.Server))
                    {
                        verbindung.Token = _konto.Token;
                        server = await verbindung.Verlauf();
                    }
                }
                catch (ServerFehler f)
                {
                    // The code "offline" gets a message without details, while any other
                    // ServerFehler includes its message text. In both cases server stays null and
                    // only local entries are used.
                    fehler = f.Code == "offline"
                        ? "Der Server ist gerade nicht erreichbar. Du siehst nur die Einträge dieses PCs."
                        : "Der Verlauf des Servers ließ sich nicht laden: " + f.Message + " Du siehst nur die Einträge dieses PCs.";
                }
                catch (ArgumentException)
                {
                    // An ArgumentException in this block is reported as an unusable stored server
                    // address. Other exception types are not caught here and leave Laden.
                    fehler = "Die gespeicherte Serveradresse ist nicht brauchbar. Du siehst nur die Einträge dieses PCs.";
                }
                // The dialog may have closed while the server call was awaited. Returning here
                // leaves _ereignisse untouched, and the finally block skips all control access on
                // a disposed form.
                if (IsDisposed) return;

                // server is null on every failure path, so null here means local entries only.
                _ereignisse = server == null
                    ? _ablage.Alle()
                    : Anmeldeverlauf.Zusammenfuehren(server, _ablage.Alle());
                if (fehler != null) _meldung.ForeColor = PribeNex.Farbschema.Farbe(Color.Firebrick);
                _meldung.Text = fehler ?? string.Empty;
            }
            finally
            {
                // _laedt is cleared before Fuellen runs, so the empty-list notice, which waits for
                // _laedt to be false, can appear after this load.
                _laedt = false;
                if (!IsDisposed)
                {
                    _aktualisieren.Enabled = true;
                    Fuellen();
                }
            }
        }

        /// <summary>
        /// Clicking the current sort column flips the direction. A new column starts descending
        /// only for time and ascending otherwise. For example, after sorting by time, a click on
        /// Gerät sets _spalte to 1 and _absteigend to false, so names run A to Z; a second click on
        /// Gerät shows Z to A.
        /// </summary>
        private void NachSpalteSortieren(int spalte)
        {
            if (_spalte == spalte) _absteigend = !_absteigend;
            else
            {
                _spalte = spalte;
                _absteigend = spalte == SpalteZeit;
            }
            Fuellen();
        }

        /// <summary>
        /// Sorts non-time columns by the same display texts the rows show, so the order matches
        /// what the user reads.
        /// </summary>
        private IEnumerable<AnmeldeEreignis> Sortiert(IEnumerable<AnmeldeEreignis> liste)
        {
            // Uses a case-insensitive comparison in the current culture.
            IComparer<string> zeichen = StringComparer.CurrentCultureIgnoreCase;
            Func<AnmeldeEreignis, string> spalte;
            switch (_spalte)
            {
                case SpalteGeraet: spalte = delegate(AnmeldeEreignis e) { return e.Geraetename ?? string.Empty; }; break;
                case SpalteArt: spalte = delegate(AnmeldeEreignis e) { return Anmeldeverlauf.ArtAnzeige(e.Art); }; break;
                case SpalteOrt: spalte = Anmeldeverlauf.OrtAnzeige; break;
                case SpalteErgebnis: spalte = Anmeldeverlauf.ErgebnisAnzeige; break;
                // Covers SpalteZeit and any other index. Time is sorted by the UTC value rather
                // than the displayed local string, so the order stays chronological.
                default:
                    return _absteigend
                        ? liste.OrderByDescending(e => e.ZeitpunktUtc)
                        : liste.OrderBy(e => e.ZeitpunktUtc);
            }
            // Gleiche Werte bleiben in der Zeitfolge, die neuesten oben.
            return (_absteigend ? liste.OrderByDescending(spalte, zeichen) : liste.OrderBy(spalte, zeichen))
                .ThenByDescending(e => e.ZeitpunktUtc);
        }

        /// <summary>
        /// Rebuilds every row from _ereignisse. It applies the failure filter, sorts, formats each
        /// event and colours failed events; afterwards it sets or clears the empty-list notice.
        /// </summary>
        private void Fuellen()
        {
            // The colour is fetched once per rebuild and applied to each failed row. Laden uses
            // the same call to colour its error messages.
            Color fehlschlag = PribeNex.Farbschema.Farbe(Color.Firebrick);
            // BeginUpdate suppresses repainting while rows are cleared and added. The finally
            // block ends the update even if building a row throws.
            _liste.BeginUpdate();
            try
            {
                _liste.Items.Clear();
                IEnumerable<AnmeldeEreignis> zeigen = _ereignisse
                    .Where(e => !_nurFehlschlaege.Checked || !e.Erfolg);
                foreach (var eintrag in Sortiert(zeigen))
                {
                    // Stored times are UTC and are shown in local time using the culture's short
                    // date and time pattern "g".
                    var zeile = new ListViewItem(eintrag.ZeitpunktUtc.ToLocalTime()
                        .ToString("g", CultureInfo.CurrentCulture));
                    zeile.SubItems.Add(eintrag.Geraetename ?? string.Empty);
                    zeile.SubItems.Add(Anmeldeverlauf.ArtAnzeige(eintrag.Art));
                    zeile.SubItems.Add(Anmeldeverlauf.OrtAnzeige(eintrag));
                    zeile.SubItems.Add(Anmeldeverlauf.ErgebnisAnzeige(eintrag));
                    if (!eintrag.Erfolg) zeile.ForeColor = fehlschlag;
                    _liste.Items.Add(zeile);
                }
            }
            finally
            {
                _liste.EndUpdate();
            }

            // The empty-list notice is set only when no load is running and the label holds
            // nothing else, so an error from Laden is never overwritten by it.
            if (_liste.Items.Count == 0 && !_laedt && _meldung.Text.Length == 0)
            {
                _meldung.Text = _nurFehlschlaege.Checked
                    ? "In den letzten 90 Tagen gab es keinen Fehlschlag."
                    : "Der Verlauf ist noch leer.";
            }
            else if (_liste.Items.Count > 0 && (_meldung.Text == "In den letzten 90 Tagen gab es keinen Fehlschlag."
                || _meldung.Text == "Der Verlauf ist noch leer."))
            {
                _meldung.Text = string.Empty;
            }
        }
    }
}
