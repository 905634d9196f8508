/*
 * Lists the earlier versions of an entry, newest first, and can make one of them current again.
 * The constructor reverses eintrag.Verlauf and adds one row per version with local time, title,
 * user and website. For the password it adds only a same/different marker, found by comparing
 * protected values. It then lays out the dialog and selects the newest row. Wiederherstellen takes
 * the one selected row's version from its Tag, hands it to the entry and closes with OK. Anzahl
 * and Waehle expose the row count and the selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Die früheren Fassungen eines Eintrags. Gezeigt werden Zeitpunkt, Titel, Benutzer
    /// und Webseite; vom Passwort nur, ob es dasselbe wie jetzt ist, nie das Passwort selbst.
    /// </summary>
    internal sealed class VerlaufDialog : Dialog
    {
        /// <summary>
        /// The entry whose history is shown. A restore changes this same object.
        /// </summary>
        private readonly Eintrag _eintrag;
        /// <summary>
        /// The versions in display order, so position n here matches row n in the list.
        /// </summary>
        private readonly List<Eintrag> _fassungen;
        private readonly ListView _liste = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Width = 600,
            Height = 200,
            Margin = new Padding(0, 4, 0, 0)
        };
        private readonly Button _wiederherstellen;

        public VerlaufDialog(Eintrag eintrag)
        {
            _eintrag = eintrag;
            // Die neueste Fassung zuerst, die älteste zuletzt.
            _fassungen = eintrag.Verlauf.Reverse().ToList();

            Text = "Verlauf: " + eintrag.Titel;
            Hilfeabschnitt = "verlauf";

            _liste.Columns.Add("Geändert", 140);
            _liste.Columns.Add("Titel", 150);
            _liste.Columns.Add("Benutzer", 130);
            _liste.Columns.Add("Webseite", 110);
            _liste.Columns.Add("Passwort", 60);
            SpaltenFuellen.Anbinden(_liste);
            Hinweise.SetToolTip(_liste, "Frühere Fassungen dieses Eintrags, die neueste oben. „Passwort“ zeigt nur, ob es noch dasselbe wie jetzt ist, nie das Passwort selbst.");

            // The current password is read once for all comparisons. Each earlier one is freed at
            // the end of its own using, so at most two protected values from this loop are open at
            // a time.
            using (var aktuell = eintrag.LiesGeschuetzt("Password"))
            {
                foreach (var frueher in _fassungen)
                {
                    var element = new ListViewItem(
                        frueher.GeaendertAm.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
                    {
                        Tag = frueher
                    };
                    element.SubItems.Add(frueher.Titel);
                    element.SubItems.Add(frueher.Benutzer);
                    element.SubItems.Add(frueher.Webseite);
                    using (var v = frueher.LiesGeschuetzt("Password"))
                    {
                        // Only the result of GleichWie ends up in the list, never the password
                        // text.
                        element.SubItems.Add(v.GleichWie(aktuell) ? "gleich" : "anders");
                    }
                    _liste.Items.Add(element);
                }
            }

            var spalte = Bau.Spalte();
            // With no versions the text tells how versions come about. Otherwise it explains what
            // a restore does.
            var einleitung = Bau.Text(_fassungen.Count == 0
                ? "Dieser Eintrag hat noch keine frühere Fassung. Sie entstehen, wenn du ihn änderst und speicherst."
                : "Wähle eine frühere Fassung. Wiederherstellen macht sie zur aktuellen; die jetzige bleibt im Verlauf.",
                600);
            Hinweise.SetToolTip(einleitung, "Wie viele Fassungen aufgehoben werden, stellst du unter Extras, Optionen ein.");
            spalte.Controls.Add(einleitung);
            spalte.Controls.Add(_liste);
            // With no versions the list and the restore button stay hidden, so only Schließen
            // remains.
            _liste.Visible = _fassungen.Count > 0;

            _wiederherstellen = Bau.Hauptknopf("Wiederherstellen", (s, e) => Wiederherstellen());
            Hinweise.SetToolTip(_wiederherstellen, "Macht die gewählte Fassung zur aktuellen. Die jetzige Fassung wandert in den Verlauf, nichts geht verloren.");
            _wiederherstellen.Visible = _fassungen.Count > 0;
            var schliessen = Bau.Knopf("Schließen", null);
            // Cancel as the result closes the dialog without any change; Wiederhergestellt stays
            // false.
            schliessen.DialogResult = DialogResult.Cancel;
            Hinweise.SetToolTip(schliessen, "Schließt das Fenster, ohne etwas zu ändern.");
            var knoepfe = Bau.Zeile(_wiederherstellen, schliessen);
            knoepfe.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(knoepfe);

            // Den Wiederherstellen-Knopf vorzubelegen bringt nur im Fall „Fassung da“ etwas,
            // ohne Fassung gibt es nichts, das er tun könnte.
            if (_fassungen.Count > 0) AcceptButton = _wiederherstellen;
            CancelButton = schliessen;
            Controls.Add(spalte);
            GroesseAenderbar("Verlauf", spalte, _liste, einleitung);

            // The newest row is preselected, so Enter, through AcceptButton, restores it right
            // away.
            if (_fassungen.Count > 0) _liste.Items[0].Selected = true;
        }

        /// <summary>
        /// Set to true only after a restore actually happened.
        /// </summary>
        public bool Wiederhergestellt { get; private set; }

        internal int Anzahl { get { return _liste.Items.Count; } }

        /// <summary>
        /// Wählt die Fassung an der Stelle <paramref name="index"/>.
        /// </summary>
        internal void Waehle(int index) { _liste.Items[index].Selected = true; }

        internal void Wiederherstellen()
        {
            // MultiSelect is off, so this only returns when no row is selected, and then nothing
            // happens.
            if (_liste.SelectedItems.Count != 1) return;
            _eintrag.AusVerlaufWiederherstellen((Eintrag)_liste.SelectedItems[0].Tag);
            Wiederhergestellt = true;
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }
    }
}
