/*
 * Builds the entry list of the main window from the open vault, keeps the selection and menus in
 * step with it, and routes keys, double-clicks and action-bar buttons to entry operations.
 * ListeFuellen is the hub: it filters by view, search text and kind, sorts, refills the ListView,
 * restores the selection, updates the empty-state panel and the counter, and finally calls
 * MenueAnpassen. Each row carries its Eintrag in Tag, and Gewaehlt and Gewaehlte read entries back
 * from there. The create, edit and delete flows capture _tresor before a dialog or an awaited
 * Speichern and drop out if another vault is open afterwards, then refill the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    internal sealed partial class HauptFenster
    {
        /// <summary>
        /// Settings are saved and the header's sort indicator updated before the refill, so the new
        /// order persists and matches the arrows. Example: with GeaendertAm active and descending,
        /// a second click on it switches to ascending.
        /// </summary>
        internal void NachSpalteSortieren(int spalte)
        {
            var einst = Oberflaeche.Einstellungen;
            // Clicking the active column flips the direction. A new column starts descending for
            // GeaendertAm and for SortierZuletzt, and ascending for all others.
            if (einst.SortierSpalte == spalte)
                einst.SortierAbsteigend = !einst.SortierAbsteigend;
            else
            {
                einst.SortierSpalte = spalte;
                einst.SortierAbsteigend = spalte == Eintragsliste.Spalte.GeaendertAm
                                        || spalte == Einstellungen.SortierZuletzt;
            }
            Oberflaeche.EinstellungenSpeichern();
            _liste.SortierungZeigen(einst.SortierSpalte, einst.SortierAbsteigend);
            ListeFuellen();
        }

        /// <summary>
        /// Does nothing while no vault is open; otherwise it rebuilds every row from scratch rather
        /// than updating rows in place.
        /// </summary>
        private void ListeFuellen()
        {
            if (!Offen) return;

            // The vault and the selection are captured before the list is cleared so they can be
            // restored afterwards; several selected rows are kept as a set, otherwise the single
            // entry from Gewaehlt.
            var tresor           = _tresor;
            var gewaehlt         = Gewaehlt;
            var mehrereGewaehlt  = _liste.SelectedItems.Count > 1 ? Gewaehlte : null;
            FilterAufbauen();
            // After FilterAufbauen the field is checked again; if no vault is left nothing is
            // listed, and from here on the captured local is used.
            if (_tresor == null) return;
            LetzteSpalteFuellen();

            IEnumerable<Eintrag> ansicht;
            if (_ansicht == Ansicht.Papierkorb)
            {
                // The trash view filters here on title, user and website, case-insensitively in
                // the current culture; an empty or whitespace-only search keeps every trashed
                // entry. The kind filter is not applied in this view.
                var such = (_suche.Text ?? string.Empty).Trim();
                ansicht = tresor.PapierkorbEintraege().Where(e =>
                    such.Length == 0 ||
                    e.Titel.IndexOf(such, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    e.Benutzer.IndexOf(such, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    e.Webseite.IndexOf(such, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }
            else
            {
                // Other views start from the vault's own search, then narrow to favourites and to
                // the chosen kind.
                ansicht = tresor.Suchen(_suche.Text);
                if (_ansicht == Ansicht.Favoriten)
                    ansicht = ansicht.Where(e => e.Favorit);
                if (_art.HasValue)
                    ansicht = ansicht.Where(e => e.Art == _art.Value);
            }

            // BeginUpdate and EndUpdate bracket the rebuild so the control does not repaint for
            // every added row.
            _liste.BeginUpdate();
            _liste.Items.Clear();
            // The lead days are handed to the list before the rows are built, because AblaufStand
            // is queried for each expiring row below.
            _liste.AblaufVorlaufTage = Oberflaeche.Einstellungen.AblaufVorlaufTage;
            foreach (var eintrag in Sortierung.Sortieren(ansicht,
                         Oberflaeche.Einstellungen.SortierSpalte,
                         Oberflaeche.Einstellungen.SortierAbsteigend))
            {
                // Cell order is title, user, website, kind, change date, matching the column
                // constants used in DoppelklickAuf; the date is shown in local time as dd.MM.yyyy.
                var zeile = new ListViewItem(new[]
                {
                    eintrag.Titel,
                    eintrag.Benutzer,
                    eintrag.Webseite,
                    EintragsFelder.Anzeigename(eintrag.Art),
                    eintrag.GeaendertAm.ToLocalTime().ToString("dd.MM.yyyy")
                }) { Tag = eintrag };
                // A positive AblaufStand is worded as already expired, anything else as expiring
                // on the given date.
                if (eintrag.Ablaeuft)
                    zeile.ToolTipText = (_liste.AblaufStand(eintrag) > 0 ? "Abgelaufen am " : "Läuft ab am ")
                                        + eintrag.AblaufAm.ToLocalTime().ToString("dd.MM.yyyy");
                _liste.Items.Add(zeile);
            }
            _liste.EndUpdate();

            // Selection is restored by Gleich, so entries filtered out by the new view simply stay
            // unselected.
            if (mehrereGewaehlt != null) WaehleAlle(mehrereGewaehlt);
            else if (gewaehlt != null) Waehle(gewaehlt);

            // alle counts every entry of the vault regardless of view and search; it separates an
            // empty vault from a search or view with no hits.
            var alle      = tresor.Eintraege().Count();
            var leer      = _liste.Items.Count == 0;
            _liste.Visible     = !leer;
            _leerFlaeche.Visible = leer;
            _leer.Visible      = leer;
            LeerFigurZeigen(leer, alle);
            if (leer) LeerBreite();
            // Only a completely empty vault shows the first-entry and import buttons and makes
            // Enter press the first-entry button; with entries present but no hits the
            // clear-search button appears instead.
            var ersterSchritt = leer && alle == 0;
            _ersterEintrag.Visible = _leerNorton.Visible = ersterSchritt;
            _sucheLeeren.Visible   = leer && alle > 0;
            AcceptButton = ersterSchritt ? (IButtonControl)_ersterEintrag : null;

            // Message order: empty trash or empty favourites without search text, then empty
            // vault, then no hit with a kind filter, then no hit at all. Example: vault with 5
            // entries, kind filter set, search "abc" with no match gives the kind-specific text
            // naming that kind's singular.
            _leer.Text = _ansicht == Ansicht.Papierkorb && _suche.Text.Length == 0
                ? "Der Papierkorb ist leer."
                : _ansicht == Ansicht.Favoriten && _suche.Text.Length == 0
                ? "Noch keine Favoriten. Markiere einen Eintrag im Kontextmenü mit „Als Favorit markieren“ (Strg+D)."
                : alle == 0
                ? "Noch keine Einträge. Lege den ersten an oder übernimm deine Passwörter aus Norton. Beides geht auch " +
                  "später über Datei\u00a0→ Neuer Eintrag (Strg+N) und Datei\u00a0→ Importieren."
                : _art != null
                ? "Keine " + Arten.First(a => a.Art == _art).Einzahl +
                  " passt zu „" + _suche.Text + "“. Leere das Suchfeld (Esc), dann siehst du wieder alle dieser Art."
                : "Kein Eintrag passt zu „" + _suche.Text + "“. Leere das Suchfeld (Esc), dann siehst du wieder alle Einträge.";
            _hinweise.SetToolTip(_leer,
                alle == 0
                    ? "Die Liste füllt sich, sobald du einen Eintrag anlegst oder übernimmst."
                    : "Gesucht wird in Titel, Benutzer, Webseite und Notizen, nie in Passwörtern und sicheren Notizen.");

            // In the trash the counter counts rows only; elsewhere it reads "10 Einträge" when all
            // 10 are shown and "3 von 10 Einträgen" when a filter hides 7.
            _anzahl.Text = _ansicht == Ansicht.Papierkorb
                ? _liste.Items.Count + (_liste.Items.Count == 1
                    ? " Eintrag im Papierkorb" : " Einträge im Papierkorb")
                : _liste.Items.Count == alle
                ? alle + (alle == 1 ? " Eintrag" : " Einträge")
                : _liste.Items.Count + " von " + alle + " Einträgen";
            // Menus are adjusted last because they read Gewaehlt after the selection has been
            // restored.
            MenueAnpassen();
        }

        /// <summary>
        /// Picks the figure pose: an empty vault gives FehltVersteckt, an empty result with search
        /// text gives SucheOhneErgebnis, and anything else hides the figure. An unchanged pose
        /// returns early so the figure is not shown again on every refill.
        /// </summary>
        private void LeerFigurZeigen(bool leer, int alle)
        {
            Figurpose? soll = null;
            if (leer && alle == 0)                  soll = Figurpose.FehltVersteckt;
            else if (leer && _suche.Text.Length > 0) soll = Figurpose.SucheOhneErgebnis;
            if (soll == LeerFigur) return;
            LeerFigur = soll;
            if (soll != null)
            {
                LeerFigurGroesse();
                _leerFigur.Zeigen((Figurpose)soll);
            }
            else _leerFigur.Visible = false;
        }

        /// <summary>
        /// Reacts to a reading-aid change by rescaling the context menu, the figure and the
        /// empty-state widths; the IsDisposed check stops work on a window that is already gone.
        /// </summary>
        private void LesehilfeGeaendert(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            Oberflaeche.MenueSkalieren(_kontext);
            LeerFigurGroesse();
            LeerBreite();
        }

        private void LeerBreite()
        {
            // The message is capped at the width of 75 x characters in its font, but never wider
            // than the panel minus 32 and never below 120. Example: panel 400 and text width 500
            // gives 368.
            var breit = Math.Max(120, Math.Min(TextRenderer.MeasureText(new string('x', 75), _leer.Font).Width,
                                               _leerFlaeche.ClientSize.Width - 32));
            if (_leer.MaximumSize.Width != breit)
                _leer.MaximumSize = new Size(breit, 0);

            // The button row may use the panel width minus 16, at least 120; both sizes are only
            // assigned when they differ, avoiding needless relayouts.
            var hoch = Math.Max(120, _leerFlaeche.ClientSize.Width - 16);
            if (_leerKnoepfe.MaximumSize.Width != hoch)
                _leerKnoepfe.MaximumSize = new Size(hoch, 0);
        }

        private void LeerFigurGroesse()
        {
            // The figure stays square, with its edge taken from LesehilfeFenster.Mass for a base
            // size of 112.
            var kante = LesehilfeFenster.Mass(_leerFigur, 112);
            _leerFigur.Size = new Size(kante, kante);
        }

        /// <summary>
        /// Exactly one selected row yields its entry; with no selection but exactly one row in the
        /// list, that row counts as chosen; otherwise, and while no vault is open, the result is
        /// null.
        /// </summary>
        private Eintrag? Gewaehlt => !Offen ? null
                                   : _liste.SelectedItems.Count == 1 ? (Eintrag)_liste.SelectedItems[0].Tag!
                                   : _liste.Items.Count == 1 ? (Eintrag)_liste.Items[0].Tag!
                                   : null;

        /// <summary>
        /// Returns all selected entries, or with nothing selected the single-row fallback of
        /// Gewaehlt, or an empty list.
        /// </summary>
        private List<Eintrag> Gewaehlte
        {
            get
            {
                if (!Offen) return new List<Eintrag>();
                var sel = _liste.SelectedItems.Cast<ListViewItem>().Select(z => (Eintrag)z.Tag!).ToList();
                if (sel.Count == 0 && Gewaehlt != null) sel.Add(Gewaehlt!);
                return sel;
            }
        }

        /// <summary>
        /// Matches by the same Element instance or by an equal non-empty Kennung, so an entry
        /// rebuilt with the same id is still found. An existing selection is cleared unless it is
        /// exactly this row; the first match is selected, focused and scrolled into view. An entry
        /// not in the list changes nothing.
        /// </summary>
        private void Waehle(Eintrag eintrag)
        {
            var kennung = eintrag.Kennung;
            foreach (ListViewItem zeile in _liste.Items)
            {
                var treffer = (Eintrag)zeile.Tag!;
                if (ReferenceEquals(treffer.Element, eintrag.Element) ||
                    (kennung.Length > 0 && treffer.Kennung == kennung))
                {
                    if (_liste.SelectedItems.Count > 0 &&
                        (!zeile.Selected || _liste.SelectedItems.Count != 1))
                        _liste.SelectedItems.Clear();
                    zeile.Selected = true;
                    zeile.Focused  = true;
                    zeile.EnsureVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// Sets the enabled and visible state of menu items and action bar from whether a vault is
        /// open, whether one entry is chosen and whether the trash is shown.
        /// </summary>
        private void MenueAnpassen()
        {
            var offen = Offen;

            foreach (var punkt in _nurOffen) punkt.Enabled = offen;

            var gewaehlt      = offen && Gewaehlt != null;
            var papierkorb    = offen && _ansicht == Ansicht.Papierkorb;
            foreach (var punkt in _nurEintrag) punkt.Enabled = gewaehlt && !papierkorb;

            // In the trash eintrag stays null, so the link, one-time code, leak-check and user
            // items are hidden there.
            var eintrag       = gewaehlt && !papierkorb ? Gewaehlt : null;
            foreach (var punkt in _kontextPunkte) punkt.Visible = gewaehlt && !papierkorb;
            foreach (var punkt in _binEintragPunkte) punkt.Visible = gewaehlt && papierkorb;
            foreach (var punkt in _binLeerenPunkte) punkt.Visible = papierkorb;

            foreach (var punkt in _favoritPunkte)
            {
                var favorit = Gewaehlt is { Favorit: true };
                punkt.Text        = favorit ? "Favorit entfernen" : "Als Favorit markieren";
                punkt.ToolTipText = favorit
                    ? "Nimmt den Stern vom Eintrag. Er bleibt in der Liste, steht nur nicht mehr unter „Favoriten“."
                    : "Setzt einen Stern an den Eintrag. Favoriten findest du links unter „Favoriten“.";
            }

            // These items are checked for null before use; the website and open-with items need a
            // Webseite that Eintragsliste.IstLink accepts.
            if (_kontextWebseite != null)
                _kontextWebseite.Visible = eintrag != null && Eintragsliste.IstLink(eintrag.Webseite);
            if (_menueOeffnenMit != null)
                _menueOeffnenMit.Enabled = eintrag != null && Eintragsliste.IstLink(eintrag.Webseite);
            if (_kontextOeffnenMit != null)
                _kontextOeffnenMit.Visible = eintrag != null && Eintragsliste.IstLink(eintrag.Webseite);
            var hatTotp = eintrag != null && eintrag.HatTotpFeld;
            if (_kontextLeck != null)
                _kontextLeck.Visible = eintrag != null && DatenleckLauf.Pruefbar(eintrag);
            if (_kontextTotp != null) _kontextTotp.Visible = hatTotp;
            if (_menueTotp != null)   _menueTotp.Enabled   = hatTotp;

            if (_kontextBenutzer != null)
                _kontextBenutzer.Visible = eintrag != null && eintrag.Benutzer.Length > 0;

            // With several rows selected Gewaehlt is null, so the delete items are turned back on
            // here: context-menu ones by visibility, main-menu ones by enabling, and only outside
            // the trash; in the trash the trash-entry items become visible instead.
            if (offen && _liste.SelectedItems.Count > 1)
            {
                foreach (var punkt in _loeschenPunkte)
                    if (_kontextPunkte.Contains(punkt)) punkt.Visible = !papierkorb;
                    else                                punkt.Enabled = !papierkorb;
                foreach (var punkt in _binEintragPunkte) punkt.Visible = papierkorb;
            }

            // Without a chosen entry the bar is emptied; in the trash the actions are built for
            // Gewaehlt, elsewhere for eintrag.
            if (_aktionen != null)
                _aktionen.Zeigen(!gewaehlt ? Array.Empty<Aktionsleiste.Aktion>()
                                      : papierkorb ? AktionenFuer(Gewaehlt!)
                                      : eintrag != null ? AktionenFuer(eintrag)
                                      : Array.Empty<Aktionsleiste.Aktion>());
        }

        /// <summary>
        /// The row is selected first so the action called afterwards sees it as chosen. A hit
        /// without a sub-item counts as column 0; the website cell opens a link, a non-empty user
        /// cell copies the user name, and every other cell opens the edit dialog.
        /// </summary>
        internal void DoppelklickAuf(Point punkt)
        {
            var treffer = _liste.HitTest(punkt);
            if (treffer.Item == null) return;
            treffer.Item.Selected = true;
            var spalte = treffer.SubItem == null ? 0 : treffer.Item.SubItems.IndexOf(treffer.SubItem);
            var eintrag = (Eintrag)treffer.Item.Tag!;
            if (spalte == Eintragsliste.Spalte.Webseite && Eintragsliste.IstLink(eintrag.Webseite)) WebseiteOeffnen();
            else if (spalte == Eintragsliste.Spalte.Benutzer && eintrag.Benutzer.Length > 0) BenutzerKopieren();
            else Aendern();
        }

        // erste Schaltfläche der Leiste ist die beim gewählten Eintrag gedachte Aktion
        internal void Hauptaktion()
        {
            // Example: a login with a link starts "Webseite öffnen", one without a link but with a
            // password starts "Passwort kopieren", and in the trash it is "Wiederherstellen".
            var eintrag = Gewaehlt;
            if (eintrag == null) return;
            var aktionen = AktionenFuer(eintrag);
            if (aktionen.Count > 0) aktionen[0].Ausfuehren();
        }

        /// <summary>
        /// In the trash only restore and permanent delete are offered. For a login the order is
        /// open website, copy password, copy user, each only when it applies; a payment card with a
        /// card number offers copying it; "Ändern …" always comes last outside the trash.
        /// </summary>
        private IReadOnlyList<Aktionsleiste.Aktion> AktionenFuer(Eintrag e)
        {
            var liste = new List<Aktionsleiste.Aktion>();
            if (_ansicht == Ansicht.Papierkorb)
            {
                liste.Add(new Aktionsleiste.Aktion
                {
                    Text = "Wiederherstellen", Symbol = "arrow_undo", Ausfuehren = Wiederherstellen,
                    Hinweis = "Holt den Eintrag aus dem Papierkorb zurück in seine frühere Gruppe (Enter)."
                });
                liste.Add(new Aktionsleiste.Aktion
                {
                    Text = "Endgültig löschen …", Symbol = "delete", Ausfuehren = Loeschen,
                    Hinweis = "Löscht den Eintrag für immer (Entf). Das lässt sich nicht rückgängig machen."
                });
                return liste;
            }
            if (e.Art == EintragsArt.Anmeldung)
            {
                if (Eintragsliste.IstLink(e.Webseite))
                    liste.Add(new Aktionsleiste.Aktion
                    {
                        Text = "Webseite öffnen", Symbol = "open", Ausfuehren = WebseiteOeffnen,
                        Hinweis = "Öffnet die Webseite im Browser dieses Eintrags oder dem aus den Optionen, " +
                                  "sonst im Windows-Standard (Enter).\nBenutzer und Passwort kopierst du hier " +
                                  "mit den Knöpfen daneben."
                    });
                if (!IstLeer(e, "Password"))
                    liste.Add(new Aktionsleiste.Aktion
                    {
                        Text = "Passwort kopieren", Symbol = "key", Ausfuehren = PasswortKopieren,
                        Hinweis = "Kopiert das Passwort, ohne es anzuzeigen (Strg+C). Die Zwischenablage wird nach " +
                                  "der eingestellten Zeit geleert."
                    });
                if (e.Benutzer.Length > 0)
                    liste.Add(new Aktionsleiste.Aktion
                    {
                        Text = "Benutzer kopieren", Symbol = "person", Ausfuehren = BenutzerKopieren,
                        Hinweis = "Kopiert den Benutzernamen (Strg+B). Die Zwischenablage wird nach der eingestellten " +
                                  "Zeit geleert."
                    });
            }
            else if (e.Art == EintragsArt.Zahlungskarte && !IstLeer(e, "Kartennummer"))
                liste.Add(new Aktionsleiste.Aktion
                {
                    Text = "Kartennummer kopieren", Symbol = "payment",
                    Ausfuehren = () => FeldKopieren(e, "Kartennummer", "Kartennummer"),
                    Hinweis = "Kopiert die Kartennummer, ohne sie anzuzeigen (Enter). Die Zwischenablage wird nach der " +
                              "eingestellten Zeit geleert."
                });
            liste.Add(new Aktionsleiste.Aktion
            {
                Text = "Ändern …", Symbol = "edit", Ausfuehren = Aendern,
                Hinweis = "Öffnet den Eintrag zum Ansehen und Ändern (Strg+E). Die vorige Fassung bleibt im Verlauf."
            });
            return liste;
        }

        /// <summary>
        /// Reads protected fields through LiesGeschuetzt and plain fields wrapped by
        /// GeschuetzterWert.AusText; the value is disposed when the method returns.
        /// </summary>
        private static bool IstLeer(Eintrag e, string feld)
        {
            using var wert = e.IstGeschuetzt(feld) ? e.LiesGeschuetzt(feld)
                                                   : GeschuetzterWert.AusText(e.LiesFeld(feld));
            return wert.IstLeer;
        }

        /// <summary>
        /// Down moves focus to the first row and selects it. Escape is only consumed while the box
        /// holds text. Ctrl+C copies the password only when no search text is selected, so copying
        /// selected text still works.
        /// </summary>
        private void SucheTaste(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down && _liste.Items.Count > 0)
            {
                e.Handled = true;
                _liste.Focus();
                _liste.Items[0].Selected = true;
                _liste.Items[0].Focused  = true;
            }
            else if (e.KeyCode == Keys.Escape && _suche.TextLength > 0)
            {
                e.SuppressKeyPress = true;
                _suche.Clear();
            }
            else if (e.Control && e.KeyCode == Keys.C && _suche.SelectionLength == 0)
            {
                e.SuppressKeyPress = true;
                PasswortKopieren();
            }
            else if (e.Control && e.KeyCode == Keys.B)
            {
                e.SuppressKeyPress = true;
                BenutzerKopieren();
            }
        }

        /// <summary>
        /// Any key other than Ctrl, Shift, Alt or a Windows key closes the success notice before
        /// the shortcut is handled; Enter runs the first action of the chosen entry.
        /// </summary>
        private void ListeTaste(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.ShiftKey && e.KeyCode != Keys.Menu &&
                e.KeyCode != Keys.LWin && e.KeyCode != Keys.RWin)
                ErfolgSchliessen();

            if (e.Control && e.KeyCode == Keys.C) { e.SuppressKeyPress = true; PasswortKopieren(); }
            else if (e.Control && e.KeyCode == Keys.B) { e.SuppressKeyPress = true; BenutzerKopieren(); }
            else if (e.Control && e.KeyCode == Keys.T) { e.SuppressKeyPress = true; TotpKopieren(); }
            else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Hauptaktion(); }
            else if (e.Control && e.KeyCode == Keys.E) { e.SuppressKeyPress = true; Aendern(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Loeschen(); }
        }

        /// <summary>
        /// Runs before the focused control sees the key. Ctrl+Z and Ctrl+T are left alone while a
        /// text box is active so text editing keeps them, and Ctrl+Z only acts when the last
        /// deletion left entries to bring back. Escape is consumed only if it actually closed the
        /// success notice.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F) && Offen) { SucheFokussieren(); return true; }
            if (keyData == (Keys.Control | Keys.Z) && Offen && _letztGeloeschte.Count > 0 &&
                ActiveControl is not TextBoxBase)
            { GeloeschteZurueckholen(); return true; }
            if (keyData == (Keys.Control | Keys.T) && Offen && Gewaehlt != null && ActiveControl is not TextBoxBase)
            { TotpKopieren(); return true; }
            if (keyData == Keys.F5 && Offen) { AbgleichAnstossen(true); return true; }
            if (keyData == Keys.Escape && ErfolgMitEscSchliessen()) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The dialog is disposed before saving; if another vault was opened while it was up, the
        /// new entry is dropped.
        /// </summary>
        private async void Neu(EintragsArt art)
        {
            var tresor = _tresor;
            if (tresor == null) return;
            Eintrag neu;
            using (var dialog = new EintragDialog(tresor, null, art) { Ablage = _zwischenablage })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || _tresor != tresor) return;
                neu = dialog.Ergebnis!;
            }
            await NeuUebernehmen(tresor, neu);
        }

        /// <summary>
        /// The search is cleared so the new entry is visible after the refill. warLeer is computed
        /// before saving and is true when the vault holds no entry other than the new one. The
        /// celebration flag is set only after a successful save, once per settings, and the message
        /// shows only for a vault that was empty.
        /// </summary>
        internal async Task NeuUebernehmen(Tresor t, Eintrag neu)
        {
            _suche.Clear();
            var warLeer = !t.Eintraege().Any(x => !ReferenceEquals(x.Element, neu.Element));
            var gespeichert = await Speichern();
            if (IsDisposed || _tresor != t) return;
            ListeFuellen();
            Waehle(neu);
            var einst = Oberflaeche.Einstellungen;
            if (gespeichert && !einst.ErsterEintragGefeiert)
            {
                einst.ErsterEintragGefeiert = true;
                Oberflaeche.EinstellungenSpeichern();
                if (warLeer) Erfolg(Figurpose.Geschafft, "Erster Eintrag gespeichert. So geht es mit allen weiteren.");
            }
        }

        /// <summary>
        /// An Abort result from the dialog is treated as a delete request and moves the entry to
        /// the trash unless it is already there; OK saves and refills only if the same vault is
        /// still open.
        /// </summary>
        private async void Aendern()
        {
            var tresor = _tresor;
            var eintrag = Gewaehlt;
            if (tresor == null || eintrag == null) return;
            DialogResult ergebnis;
            using (var dialog = new EintragDialog(tresor, eintrag, eintrag.Art) { Ablage = _zwischenablage })
                ergebnis = dialog.ShowDialog(this);
            if (_tresor != tresor) return;
            if (ergebnis == DialogResult.Abort)
            {
                if (!tresor.IstImPapierkorb(eintrag))
                    await InPapierkorbLegen(tresor, new[] { eintrag });
                return;
            }
            if (ergebnis != DialogResult.OK) return;
            await Speichern();
            if (_tresor == tresor) ListeFuellen();
        }

        private void Loeschen() => EintraegeLoeschen(Gewaehlte);

        /// <summary>
        /// One entry is named by its quoted title, several by their count, e.g. "3 Einträge".
        /// </summary>
        private static string Benennung(IReadOnlyList<Eintrag> eintraege) =>
            eintraege.Count == 1 ? "„" + eintraege[0].Titel + "“" : eintraege.Count + " Einträge";

        /// <summary>
        /// In the trash view the entries are removed for good after a warning, passed to
        /// RueckgaengigOhne and saved; elsewhere the trash question decides and InPapierkorbLegen
        /// does the work.
        /// </summary>
        private async void EintraegeLoeschen(IReadOnlyList<Eintrag> eintraege)
        {
            var tresor = _tresor;
            if (tresor == null || eintraege == null || eintraege.Count == 0) return;
            var benennung = Benennung(eintraege);
            if (_ansicht == Ansicht.Papierkorb)
            {
                if (Rueckfrage(this, benennung + " endgültig löschen? Das lässt sich nicht rückgängig machen.", Text,
                               MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // The vault is checked again because it may have changed while the question was
                // open.
                if (_tresor != tresor) return;
                foreach (var eintrag in eintraege) tresor.EndgueltigLoeschen(eintrag);
                RueckgaengigOhne(eintraege);
                await Speichern();
                if (_tresor == tresor) ListeFuellen();
                return;
            }
            if (!PapierkorbFragen(this, eintraege, Text)) return;
            await InPapierkorbLegen(tresor, eintraege);
        }

        internal static bool PapierkorbFragen(IWin32Window besitzer,
                                              IReadOnlyList<Eintrag> eintraege, string titel) =>
            Rueckfrage(besitzer, Benennung(eintraege) + " löschen? " +
                      (eintraege.Count == 1 ? "Der Eintrag wandert" : "Sie wandern") +
                      " in den Papierkorb des Tresors.", titel, MessageBoxButtons.YesNo,
                       MessageBoxIcon.Question) == DialogResult.Yes;

        /// <summary>
        /// Returns false without changes if the vault is not the open one or the list is empty. The
        /// entries are remembered in _letztGeloeschte, which enables Ctrl+Z; the result is that of
        /// Speichern, and the list, undo control and status text are only updated if the window and
        /// vault are still there.
        /// </summary>
        internal async Task<bool> InPapierkorbLegen(Tresor t, IReadOnlyList<Eintrag> eintraege)
        {
            if (t == null || _tresor != t || eintraege == null || eintraege.Count == 0) return false;
            foreach (var eintrag in eintraege) t.Loeschen(eintrag);
            _letztGeloeschte = eintraege.ToList();
            var gespeichert = await Speichern();
            if (IsDisposed || _tresor != t) return gespeichert;
            ListeFuellen();
            _rueckgaengig.Visible = true;
            _status.Text = Benennung(eintraege) + " in den Papierkorb gelegt.";
            return gespeichert;
        }

        /// <summary>
        /// Entries handed in are matched with Gleich against the vault's current entries, so only
        /// those still present are deleted; in the trash view, or if none remain, nothing is
        /// deleted.
        /// </summary>
        internal void PapierkorbAblegen(IReadOnlyList<Eintrag> eintraege)
        {
            var tresor = _tresor;
            if (!Offen || tresor == null || _ansicht == Ansicht.Papierkorb || eintraege == null) return;
            var noch = tresor.Eintraege().Where(e => eintraege.Any(g => Gleich(g, e))).ToList();
            if (noch.Count == 0)
            {
                _status.Text = "Die gezogenen Einträge stehen nicht mehr in der Liste, es wurde nichts gelöscht.";
                return;
            }
            EintraegeLoeschen(noch);
        }

        /// <summary>
        /// An empty Kennung never matches by id, only by the same Element instance.
        /// </summary>
        private static bool Gleich(Eintrag a, Eintrag b) =>
            ReferenceEquals(a.Element, b.Element) || (a.Kennung.Length > 0 && a.Kennung == b.Kennung);

        /// <summary>
        /// Every row is set, not only the matching ones, so rows selected before become unselected.
        /// </summary>
        private void WaehleAlle(IReadOnlyList<Eintrag> eintraege)
        {
            foreach (ListViewItem zeile in _liste.Items)
                zeile.Selected = eintraege.Any(e => Gleich(e, (Eintrag)zeile.Tag!));
        }
    }
}
