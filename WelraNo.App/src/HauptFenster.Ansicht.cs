/*
 * Builds and wires the vault view of the main window: a five-column entry list, a search row, an
 * empty-state panel, a success bar and the sidebar filter. TresorAnsichtBauen is the entry point
 * and calls LeerKnoepfeBauen, ErfolgsleisteBauen and FilterEinrichten in turn. Search edits,
 * column clicks, keys and selection changes feed back into ListeFuellen, sorting and
 * MenueAnpassen. FilterAufbauen rebuilds the sidebar only when a key made from the filter, the
 * view and the per-type counts changes. LetzteSpalteFuellen recomputes every column width whenever
 * the list is resized or gets its handle.
 */
using WelraNo.Tresore;
using PribeNex;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>Die Hauptoberflaeche: Eintragsliste, Suche, Bearbeiten, Einstellungen.</summary>
    internal sealed partial class HauptFenster : Form
    {
        // Suche, Spalten, Liste

        #region Oberflaeche

        void TresorAnsichtBauen()
        {
            // The order of these five columns matters: LetzteSpalteFuellen addresses them by index
            // 0 to 4 and does nothing unless exactly five exist; each Tag carries the column's
            // explanatory text.
            _liste.Columns.Add(new ColumnHeader {
                Text = "Titel", Width = 240,
                Tag = "Der Name des Eintrags. Ein gekürzter Titel steht beim Zeigen auf die Zeile ganz da. Klick sortiert nach dieser Spalte, ein zweiter Klick dreht die Reihenfolge um." });
            _liste.Columns.Add(new ColumnHeader {
                Text = "Benutzer", Width = 200,
                Tag = "Benutzername oder E-Mail-Adresse. Doppelklick oder Strg+B kopiert ihn. Klick sortiert nach dieser Spalte, ein zweiter Klick dreht die Reihenfolge um." });
            _liste.Columns.Add(new ColumnHeader {
                Text = "Webseite", Width = 260,
                Tag = "Adresse, unter der du dich anmeldest. Doppelklick oder Enter öffnet sie im Browser. Klick sortiert nach dieser Spalte, ein zweiter Klick dreht die Reihenfolge um." });
            _liste.Columns.Add(new ColumnHeader {
                Text = "Art", Width = 130,
                Tag = "Anmeldung, Zahlungskarte, Notiz, Identität und so weiter. Danach richten sich die Felder des Eintrags. Klick sortiert nach dieser Spalte, ein zweiter Klick dreht die Reihenfolge um." });
            _liste.Columns.Add(new ColumnHeader {
                Text = "Geändert", Width = 100,
                Tag = "Wann der Eintrag zuletzt geändert wurde. Klick sortiert nach dieser Spalte, ein zweiter Klick dreht die Reihenfolge um." });
            // Both events are needed because LetzteSpalteFuellen returns early until the list has
            // a handle, so the first sizing happens on HandleCreated.
            _liste.ClientSizeChanged += (s, e) => LetzteSpalteFuellen();
            _liste.HandleCreated += (s, e) => LetzteSpalteFuellen();

            _suche.HandleCreated += (s, e) => Bau.CueBanner(_suche,
                "Suchen in Titel, Benutzer, Webseite und Notizen (Strg+F)");
            // Every change to the search text refills the list at once; there is no delay between
            // keystrokes.
            _suche.TextChanged += (s, e) => ListeFuellen();
            _suche.KeyDown += SucheTaste;
            _liste.ColumnClick += (s, e) => NachSpalteSortieren(e.Column);
            // Restores the stored sort column and direction so the header shows them from the
            // start.
            _liste.SortierungZeigen(Oberflaeche.Einstellungen.SortierSpalte, Oberflaeche.Einstellungen.SortierAbsteigend);
            _liste.KeyDown += ListeTaste;
            _liste.MouseDoubleClick += (s, e) => DoppelklickAuf(e.Location);
            _liste.SelectedIndexChanged += (s, e) => MenueAnpassen();

            _liste.LinkSpalte = SpalteWebseite;

            _aktionen = new Aktionsleiste(_hinweise);
            _aktionen.Rueckfokus = _liste;

            // The same entry actions as the menu are built with kontext: true; on Opening the menu
            // is rescaled and its items updated for the current selection before it appears.
            _kontext.Items.AddRange(EintragsPunkte(kontext: true).ToArray());
            _kontext.Opening += (s, e) => { Oberflaeche.MenueSkalieren(_kontext); MenueAnpassen(); };

            _liste.ContextMenuStrip = _kontext;

            _hinweise.SetToolTip(_suche,
                "Mehrere Wörter grenzen ein: „bank erika“ findet Einträge, in denen beide vorkommen.\n" +
                "Groß- und Kleinschreibung spielt keine Rolle.\n" +
                "Passwörter und der Inhalt sicherer Notizen werden nie durchsucht.");

            // The panel holds both the list and the empty-state overlay, so both share the space
            // the list is given.
            var liste = new Panel { Dock = DockStyle.Fill };
            liste.Controls.Add(_liste);

            // Bleibt der Tresor leer, steht mitten in der Liste ein Satz, ein Bild und klickbare Schritte.
            _leerFlaeche.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The percent rows above and below take equal halves of the leftover height, which
            // keeps the auto-sized text row in the middle, with the figure above it and the
            // buttons below.
            _leerFlaeche.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _leerFlaeche.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _leerFlaeche.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            _leer.TextAlign = ContentAlignment.TopCenter;
            _leerFlaeche.Controls.Add(_leerFigur, 0, 0);
            _leerFlaeche.Controls.Add(_leer, 0, 1);
            _leerFlaeche.Controls.Add(_leerKnoepfe, 0, 2);
            _hinweise.SetToolTip(_leerFigur, "Dein Helfer. Er zeigt dir, was hier als Nächstes zu tun ist.");

            LeerKnoepfeBauen();
            _leerFlaeche.SizeChanged += (s, e) => LeerBreite();
            liste.Controls.Add(_leerFlaeche);

            var suchBeschriftung = Bau.Beschriftung("&Suchen");
            suchBeschriftung.Anchor = AnchorStyles.Left;
            suchBeschriftung.Margin = new Padding(0, 0, 8, 0);
            // The label copies the search box's tooltip, so hovering either shows the same search
            // help.
            _hinweise.SetToolTip(suchBeschriftung, _hinweise.GetToolTip(_suche));
            var suche = new TableLayoutPanel {
                Dock = DockStyle.Top,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 1,
                Padding = new Padding(0, 0, 0, 8) };
            suche.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            suche.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            suche.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            suche.Controls.Add(suchBeschriftung, 0, 0);
            suche.Controls.Add(_suche, 1, 0);

            // WinForms docks from the end of the collection backwards, so the Fill panel added
            // first gets whatever space the later bars leave over.
            _tresorAnsicht.Controls.Add(liste);
            ErfolgsleisteBauen();
            _tresorAnsicht.Controls.Add(_erfolg);
            _tresorAnsicht.Controls.Add(_aktionen);
            _tresorAnsicht.Controls.Add(suche);

            FilterEinrichten();

            // The drag helper gets lambdas instead of values: whether dragging is allowed (vault
            // open and not already in the trash view), the current trash sidebar entry, which
            // changes on every rebuild, and a callback that stores the drag state and rebuilds the
            // sidebar so the trash target can appear.
            _korbZiehen = new PapierkorbZiehen(_liste, _filter,
                () => Offen && _ansicht != Ansicht.Papierkorb,
                () => _filterKorb,
                zieht => { _ziehtEintraege = zieht; if (Offen) FilterAufbauen(); },
                PapierkorbAblegen);
        }

        /// <summary>
        /// Wires the three empty-state buttons: a new login entry, the Norton CSV import, and
        /// clearing the search and returning focus to the search box.
        /// </summary>
        void LeerKnoepfeBauen()
        {
            _ersterEintrag.Click += (s, e) => Neu(EintragsArt.Anmeldung);
            _leerNorton.Click += (s, e) => NortonImport();
            _sucheLeeren.Click += (s, e) => { _suche.Clear(); _suche.Focus(); };
            _hinweise.SetToolTip(_ersterEintrag,
                "Legt eine neue Anmeldung an: Titel, Benutzer, Passwort und Webseite (Enter, Strg+N).\n" +
                "Andere Arten wie Zahlungskarte oder sichere Notiz findest du unter Datei → Neuer Eintrag.");
            _hinweise.SetToolTip(_leerNorton,
                "Übernimmt Passwörter aus einem CSV-Export des Norton Password Manager.\n" +
                "Vorher siehst du eine Vorschau.");
            _hinweise.SetToolTip(_sucheLeeren,
                "Leert das Suchfeld (Esc), dann siehst du wieder alle Einträge.");
            _leerKnoepfe.Controls.AddRange(new Control[] { _ersterEintrag, _leerNorton, _sucheLeeren });
        }

        /// <summary>
        /// Lays out the success bar as figure, stretching text and close button. The same method
        /// also wires the sync, candidate and delayed-sync timers.
        /// </summary>
        void ErfolgsleisteBauen()
        {
            _erfolg.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _erfolg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _erfolg.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _erfolg.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The figure and close button are sized through LesehilfeFenster.Mass from base sizes
            // of 64 and 32.
            int figurMass = LesehilfeFenster.Mass(_erfolgFigur, 64);
            _erfolgFigur.Size = new Size(figurMass, figurMass);
            int zuMass = LesehilfeFenster.Mass(_erfolgZu, 32);
            _erfolgZu.Size = new Size(zuMass, zuMass);
            _erfolgZu.FlatAppearance.BorderSize = 0;
            _erfolgZu.Click += (s, e) => ErfolgSchliessen();

            _erfolgUhr.Tick += (s, e) => ErfolgSchliessen();

            _abgleichUhr.Tick += (s, e) => AbgleichAnstossen(vomNutzer: false);
            // Each tick tidies the candidates against the browser clock, and the timer stops
            // itself once none are left.
            _kandidatenUhr.Tick += (s, e) =>
            {
                _kandidaten.Aufraeumen(BrowserUhr());
                if (_kandidaten.Anzahl == 0) _kandidatenUhr.Stop();
            };
            _abgleichVerzoegerung.Tick += (s, e) =>
            {
                // Stopping first makes this delay fire only once per Start.
                _abgleichVerzoegerung.Stop();
                AbgleichAnstossen(vomNutzer: false);
            };

            _erfolg.Controls.Add(_erfolgFigur, 0, 0);
            _erfolg.Controls.Add(_erfolgText, 1, 0);
            _erfolg.Controls.Add(_erfolgZu, 2, 0);
            _hinweise.SetToolTip(_erfolgZu, "Hinweis schließen (Esc)");
            _hinweise.SetToolTip(_erfolgText, "Verschwindet nach einigen Sekunden von selbst.");
            _hinweise.SetToolTip(_erfolgFigur, "Dein Helfer freut sich mit dir.");
        }

        #region Erfolgsleiste

        /// <summary>Zeigt kurz eine kleine Hinweisleiste. Danach verschwindet sie von selbst.</summary>
        internal void Erfolg(Figurpose pose, string text)
        {
            // The size is recomputed on each call, so a reading-aid change since the bar was built
            // still takes effect.
            int figurMass = LesehilfeFenster.Mass(_erfolgFigur, 64);
            _erfolgFigur.Size = new Size(figurMass, figurMass);
            _erfolgFigur.Zeigen(pose);
            _erfolgText.Text = text;
            _erfolg.Visible = true;
            // Stop followed by Start restarts the countdown, so a new message gets the full
            // display time even while an older one is showing.
            _erfolgUhr.Stop();
            _erfolgUhr.Start();
        }

        void ErfolgSchliessen()
        {
            _erfolgUhr.Stop();
            _erfolg.Visible = false;
        }

        /// <summary>Schliesst einen offenen Hinweis nach Esc. Gibt true zurueck, wenn er offen war.</summary>
        internal bool ErfolgMitEscSchliessen()
        {
            // Returning false tells the caller that Esc was not used up here and can be handled
            // some other way.
            if (!_erfolg.Visible) return false;
            ErfolgSchliessen();
            return true;
        }
        #endregion
        #endregion
        #region Filter

        /// <summary>Die gewählte Art. null bedeutet: alle Einträge.</summary>
        internal EintragsArt? Filter { get { return _art; } }

        /// <summary>
        /// Choosing a type always returns to the All view, and AnsichtSetzen clears the type, so a
        /// type filter and the Favourites or Trash view never apply together.
        /// </summary>
        internal void FilterSetzen(EintragsArt? art)
        {
            _art = art;
            _ansicht = Ansicht.Alle;
            ListeFuellen();
        }

        internal Ansicht AktuelleAnsicht { get { return _ansicht; } }

        internal void AnsichtSetzen(Ansicht ansicht)
        {
            _art = null;
            _ansicht = ansicht;
            ListeFuellen();
        }

        void FilterEinrichten()
        {
            FilterFaerben();
            Farbschema.Geaendert += FilterFarbschema;
            Lesehilfe.Geaendert += LesehilfeGeaendert;
            FormClosed += (s, e) => { Farbschema.Geaendert -= FilterFarbschema; Lesehilfe.Geaendert -= LesehilfeGeaendert; };

            _filter.Eingeklappt = Oberflaeche.Einstellungen.SeitenleisteEingeklappt;
            _filter.EingeklapptGeaendert += (s, e) =>
            {
                Oberflaeche.Einstellungen.SeitenleisteEingeklappt = _filter.Eingeklappt;
                Oberflaeche.EinstellungenSpeichern();
            };

            _filter.TabStop = false;
            _tresorAnsicht.Controls.Add(_filter);
        }

        void FilterFarbschema(object sender, EventArgs e)
        {
            // The IsDisposed check keeps a colour-scheme change from repainting a sidebar that has
            // already been disposed.
            if (!IsDisposed) FilterFaerben();
        }

        void FilterFaerben()
        {
            // Each base colour is passed through Farbschema.Farbe, so the sidebar follows the
            // active scheme.
            Func<Color, Color> c = Farbschema.Farbe;
            _filter.Farben = new Seitenleistenfarben
            {
                Flaeche = c(Color.White), Hover = c(Color.FromArgb(243, 246, 250)),
                Auswahl = c(Color.FromArgb(225, 236, 252)), Akzent = c(Color.FromArgb(31, 111, 235)),
                AkzentDunkel = c(Color.FromArgb(23, 88, 196)), Text = c(Color.FromArgb(35, 45, 58)),
                TextSchwach = c(Color.FromArgb(100, 110, 122)), Linie = c(Color.FromArgb(218, 223, 230))
            };
            _filter.BackColor = _filter.Farben.Flaeche;
            _filter.Invalidate();
        }

        void FilterAufbauen()
        {
            List<WelraNo.Tresore.Eintrag> alle = _tresor.Eintraege().ToList();

            // If the selected type no longer has any entries, the filter falls back to all entries
            // and that type's sidebar item disappears.
            if (_art.HasValue && !alle.Any(e => e.Art == _art.Value)) _art = null;

            int anzahlFavoriten = alle.Count(e => e.Favorit);
            int anzahlPapierkorb = _tresor.AnzahlPapierkorb();
            // Favourites and Trash also fall back to All once they are empty, because their
            // sidebar items are not built at zero.
            if (_ansicht == Ansicht.Favoriten && anzahlFavoriten == 0) _ansicht = Ansicht.Alle;
            if (_ansicht == Ansicht.Papierkorb && anzahlPapierkorb == 0) _ansicht = Ansicht.Alle;

            // The key joins type, view, favourites, trash count, total and one count per type. For
            // example, no type, view value 0, 2 favourites, empty trash, 10 entries and two types
            // with 7 and 3 entries give "-|0|2|0|10,7,3". "|zieht" is added only while dragging
            // with an empty trash, because that is the one case where dragging changes the
            // sidebar.
            string schluessel = (_art.HasValue ? ((int)_art.Value).ToString() : "-") + "|" + (int)_ansicht + "|" +
                anzahlFavoriten + "|" + anzahlPapierkorb + "|" + alle.Count +
                string.Concat(Arten.Select(a => "," + alle.Count(e => e.Art == a.Art))) +
                (_ziehtEintraege && anzahlPapierkorb == 0 ? "|zieht" : "");
            // An unchanged key skips the rebuild, unless the sidebar is still empty, as it is on
            // the first call.
            if (schluessel == _filterSchluessel && _filter.Eintraege.Count > 0) return;
            _filterSchluessel = schluessel;

            _filter.Leeren();
            // "All" starts out as the active item, and a matching type, Favourites or Trash item
            // below replaces it.
            Seiteneintrag aktiv = _filter.Eintrag("apps_list", "Alle (" + alle.Count + ")",
                "Alle Einträge des Tresors.", () => FilterSetzen(null));
            foreach (var a in Arten)
            {
                int anzahl = alle.Count(e => e.Art == a.Art);
                if (anzahl == 0) continue;

                EintragsArt art = a.Art;
                Seiteneintrag eintrag = _filter.Eintrag(a.Symbol, a.Text + " (" + anzahl + ")", a.Hinweis,
                    () => FilterSetzen(art));
                // A type item is marked active only in the All view, matching FilterSetzen.
                if (_art == art && _ansicht == Ansicht.Alle) aktiv = eintrag;
            }
            if (anzahlFavoriten > 0)
            {
                Seiteneintrag favoriten = _filter.Eintrag("star", "Favoriten (" + anzahlFavoriten + ")",
                    "Nur die Einträge, die du mit dem Stern markiert hast.", () => AnsichtSetzen(Ansicht.Favoriten));
                if (_ansicht == Ansicht.Favoriten) aktiv = favoriten;
            }

            // Cleared first so the drag helper gets null rather than an item from an earlier build
            // when the trash item is not created.
            _filterKorb = null;
            if (anzahlPapierkorb > 0 || _ziehtEintraege)
            {
                // Der Papierkorb ist erreichbar, sobald er Eintraege hat oder gerade welche auf ihn
                // ziehst. Wer zieht, sieht die Drop-Zone hier unabhaengig von der aktuellen Ansicht.
                Seiteneintrag korb = _filterKorb = _filter.Eintrag("delete", "Papierkorb (" + anzahlPapierkorb + ")",
                    "Gelöschte Einträge. Hier holst du sie zurück oder löschst sie endgültig. " +
                    "Einträge aus der Liste kannst du hierher ziehen.",
                    () => { if (Offen && _tresor.AnzahlPapierkorb() > 0) AnsichtSetzen(Ansicht.Papierkorb); });
                if (_ansicht == Ansicht.Papierkorb) aktiv = korb;
            }
            _filter.Aktiv = aktiv;
        }


        #endregion
        // Spaltenbreiten: letzte Spalte uebernimmt den Rest

        int SpaltenBreite(IEnumerable<string> inhalte, string kopf, int pfeil)
        {
            // Max needs at least one string. The widest cell text plus 28 pixels is compared with
            // the header text plus the sort-arrow allowance.
            int breiteste = inhalte.Max(t => TextRenderer.MeasureText(t, _liste.Font).Width) + 28;
            int kopfbreite = TextRenderer.MeasureText(kopf, _liste.Font).Width + pfeil;
            return Math.Max(breiteste, kopfbreite);
        }

        /// <summary>Die letzte Spalte fuellt die Liste rechts weitgehend aus, ohne querzutreiben.</summary>
        void LetzteSpalteFuellen()
        {
            // No handle or a different column count leaves the widths untouched.
            if (!_liste.IsHandleCreated || _liste.Columns.Count != 5) return;

            int frei = _liste.ClientSize.Width;
            // Below 200 pixels of client width the current widths are kept.
            if (frei < 200) return;

            // Platz fuer den Sortierpfeil im Spaltenkopf, plus Luft.
            int pfeil = 2 * Math.Max(4, _liste.Font.Height / 3) + 4 + 18 + 4;

            // The type column is as wide as the longest display name of any EintragsArt value; the
            // date column is measured from a ten-character sample.
            int art = SpaltenBreite(
                Enum.GetValues(typeof(EintragsArt)).Cast<EintragsArt>().Select(EintragsFelder.Anzeigename),
                _liste.Columns[SpalteArt].Text, pfeil);
            int geaendert = SpaltenBreite(new[] { "00.00.0000" }, _liste.Columns[SpalteGeaendert].Text, pfeil);

            // The three text columns share what remains, but never less than 180 pixels, in the
            // ratio 240:200:260. At 700 pixels this gives 240, 200 and 260, the widths set when
            // the columns were created. Webseite takes the remainder, so rounding loss never
            // leaves a gap.
            int inhalt = Math.Max(180, frei - art - geaendert);
            int titel = inhalt * 240 / 700;
            int benutzer = inhalt * 200 / 700;
            int webseite = inhalt - titel - benutzer;

            int[] breiten = { titel, benutzer, webseite, art, geaendert };
            // A width is assigned only when it differs, so columns that already fit are not set
            // again.
            for (int i = 0; i < 5; i++)
                if (_liste.Columns[i].Width != breiten[i]) _liste.Columns[i].Width = breiten[i];
        }

    }
}
