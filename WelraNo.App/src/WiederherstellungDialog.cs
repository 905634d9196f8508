/*
 * Opens a vault with the emergency words when the master password is lost, then sets a new master
 * password. Words are split and counted as they are typed. Oeffnen checks, in order, the word
 * count, the word format and the new password fields. It then opens and re-saves the vault on a
 * worker thread. On success the vault, the new key and a flag for an unwritten emergency file are
 * published through the properties, and the dialog closes with OK. The _arbeitet flag blocks a
 * second start and any closing while that work runs. Typed words and passwords are cleared on
 * success and when the dialog closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Tresor öffnen, wenn das Hauptpasswort weg ist: 24 Notfallwörter eintippen,
    /// dann ein neues Hauptpasswort festlegen.
    ///
    /// Öffnen und Speichern mit dem neuen Hauptpasswort laufen im Hintergrund.
    /// </summary>
    internal sealed class WiederherstellungDialog : Dialog
    {
        /// <summary>
        /// Path of the vault file, used for the tooltip and for opening and saving.
        /// </summary>
        private readonly string _pfad;
        /// <summary>
        /// AcceptsReturn lets Enter start a new line in this box instead of pressing the Öffnen
        /// button.
        /// </summary>
        private readonly TextBox _eingabe = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            Width = 540,
            Font = new Font(FontFamily.GenericMonospace, 11)
        };
        private readonly Label _zaehler = new Label { AutoSize = true };
        private readonly HauptpasswortFelder _neu;
        private readonly Label _meldung = Bau.Meldung();
        private readonly Button _oeffnen;
        private readonly Button _abbrechen;
        /// <summary>
        /// True while Oeffnen's work runs. OnFormClosing, KnopfAnpassen and Oeffnen check it.
        /// </summary>
        private bool _arbeitet;

        private const string SpeichernGescheitert =
            "Das Notfallblatt hat gepasst, aber der Tresor ließ sich nicht mit dem neuen Hauptpasswort speichern. " +
            "Er ist unverändert, dein Notfallblatt gilt weiter. Prüfe, ob du in den Ordner des Tresors schreiben darfst, " +
            "und versuch es noch einmal.";

        private const string NotfallworteHinweis =
            "Die 24 Wörter in der Reihenfolge vom Blatt.\nGroß- und Kleinschreibung spielt keine Rolle, Zeilenumbrüche und Kommas auch nicht.";

        public WiederherstellungDialog(string pfad)
        {
            _pfad = pfad;
            Text = "Mit dem Notfallblatt öffnen";
            Hilfeabschnitt = "notfall";
            // Sets the height to six lines of the monospaced font plus 8 px.
            _eingabe.Height = _eingabe.Font.Height * 6 + 8;
            _neu = new HauptpasswortFelder(Hinweise);

            var spalte = Bau.Spalte();
            var erklaerung = Bau.Text(
                "Tippe die 24 Wörter von deinem Notfallblatt ein, getrennt durch Leerzeichen. Die ersten vier Buchstaben " +
                "jedes Worts reichen, die Nummern darfst du mittippen. Danach legst du ein neues Hauptpasswort fest.",
                560);
            Hinweise.SetToolTip(erklaerung,
                "Das Notfallblatt hast du beim Anlegen des Tresors gedruckt.\nOhne die Datei " +
                Path.GetFileName(Notfallumschlag.PfadZu(pfad)) + " neben dem Tresor hilft es nicht.");
            spalte.Controls.Add(erklaerung);

            var zeile = Bau.Beschriftung("Wörter vom Notfallblatt");
            spalte.Controls.Add(zeile);
            spalte.Controls.Add(_eingabe);
            Hinweise.SetToolTip(zeile, NotfallworteHinweis);
            Hinweise.SetToolTip(_eingabe, NotfallworteHinweis);
            _zaehler.Margin = new Padding(0, 4, 0, 0);
            Hinweise.SetToolTip(_zaehler, "So viele Wörter hast du schon eingetippt. Nummern zählen nicht mit.");
            spalte.Controls.Add(_zaehler);
            spalte.Controls.Add(_neu);
            Hinweise.SetToolTip(_meldung, "Warum das Öffnen nicht geklappt hat.");
            spalte.Controls.Add(_meldung);

            _oeffnen = Bau.Hauptknopf("Öffnen und Hauptpasswort setzen", (s, e) => Oeffnen());
            _abbrechen = Bau.Knopf("Abbrechen", (s, e) => Close());
            // Abbrechen both calls Close and carries Cancel as its result, so Escape and a click
            // end the same way.
            _abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = _oeffnen;
            CancelButton = _abbrechen;
            Hinweise.SetToolTip(_oeffnen, "Öffnet den Tresor mit dem Notfallblatt und speichert ihn mit dem neuen Hauptpasswort. Das Notfallblatt bleibt gültig.");
            Hinweise.SetToolTip(_abbrechen, "Schließt das Fenster. Der Tresor bleibt unverändert.");
            var knoepfe = Bau.Zeile(_oeffnen, _abbrechen);
            knoepfe.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(knoepfe);
            Controls.Add(spalte);

            // The word counter follows every text change. The call at the end of the constructor
            // shows "0 von 24" from the start.
            _eingabe.TextChanged += (s, e) => KnopfAnpassen();
            _neu.Geaendert += (s, e) => KnopfAnpassen();
            KnopfAnpassen();
        }

        /// <summary>Der geöffnete Tresor und die Schlüssel, die für die Kopfdaten gebraucht werden.</summary>
        public Tresor Tresor { get; private set; }

        /// <summary>
        /// Set only on success, from the key bytes the password change returned.
        /// </summary>
        public GeschuetzterWert Schluessel { get; private set; }

        /// <summary>
        /// True when the password change threw UmschlagFehler and the key came from that exception.
        /// </summary>
        public bool NotfalldateiNichtGeschrieben { get; private set; }

        /// <summary>
        /// Splits on spaces, line breaks, tabs, commas and semicolons, drops empty pieces, and
        /// drops pieces made only of digits, which are the sheet's numbers. Example: "1 abcd\n2
        /// efgh" gives ["abcd", "efgh"]. Null counts as empty and gives no words.
        /// </summary>
        internal static string[] Woerter(string eingabe)
        {
            return (eingabe ?? string.Empty)
                .Split(new[] { ' ', '\r', '\n', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !w.All(char.IsDigit))
                .ToArray();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The message label is shown only while it has text. Hooking this in OnLoad covers
            // both the first state and every later change.
            _meldung.Visible = _meldung.Text.Length > 0;
            _meldung.TextChanged += (s, a) => _meldung.Visible = _meldung.Text.Length > 0;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is refused while work runs, and that includes Escape and Abbrechen.
            if (_arbeitet) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Clears typed words, password fields and the message on every close, whether the
            // dialog ends in success or in cancel.
            _eingabe.Clear();
            _neu.Leeren();
            _meldung.Text = string.Empty;
            base.OnFormClosed(e);
        }

        private void KnopfAnpassen()
        {
            var anzahl = Woerter(_eingabe.Text).Length;
            _zaehler.Text = anzahl + " von 24 Wörtern";
            // The button does not depend on the word count. Count and format are checked only when
            // it is clicked.
            _oeffnen.Enabled = !_arbeitet;
        }

        private async void Oeffnen()
        {
            if (_arbeitet) return;
            var woerter = Woerter(_eingabe.Text);
            // Needs exactly Wiederherstellungsschluessel.Woerter words. Otherwise it reports how
            // many were found and puts the focus back in the box.
            if (woerter.Length != Wiederherstellungsschluessel.Woerter)
            {
                _meldung.Text = "Es sind " + woerter.Length + " von 24 Wörtern. Tippe alle Wörter vom Notfallblatt ein.";
                _eingabe.Focus();
                return;
            }
            // Checks the word format before any file is touched, so format errors appear right
            // away.
            var falsch = WortFehler(woerter);
            if (falsch != null)
            {
                _meldung.Text = falsch;
                return;
            }
            _meldung.Text = string.Empty;

            // Stops when the new-password fields do not pass their own check.
            if (!_neu.PruefenUndZeigen()) return;

            // Declared outside the try so the worker can fill them and catch and finally can read
            // them. A non-null tresor in a catch means opening worked and saving failed.
            Tresor tresor = null;
            byte[] neu = null;
            bool nurNotfalldatei = false;
            try
            {
                _arbeitet = true;
                _oeffnen.Enabled = false;
                _abbrechen.Enabled = false;
                _meldung.Text = string.Empty;
                Cursor = Cursors.WaitCursor;

                using (var passwort = _neu.Passwort())
                {
                    // Opening and saving run off the UI thread. After the await, execution goes on
                    // in the UI context, where the controls are changed.
                    await Task.Run(() =>
                    {
                        byte[] schluessel;
                        tresor = TresorVerwaltung.MitNotfallblattOeffnen(_pfad, woerter, out schluessel);
                        // The key from opening is wiped right away; only the new key is kept.
                        Array.Clear(schluessel, 0, schluessel.Length);
                        try
                        {
                            neu = TresorVerwaltung.HauptpasswortAendern(_pfad, tresor, passwort);
                        }
                        catch (UmschlagFehler fehler)
                        {
                            neu = fehler.NeuerSchluessel;
                            nurNotfalldatei = true;
                        }
                    });
                }

                Tresor = tresor;
                // The vault now belongs to the property, so finally must not dispose it.
                tresor = null;
                Schluessel = GeschuetzterWert.AusBytes(neu);
                NotfalldateiNichtGeschrieben = nurNotfalldatei;
                _eingabe.Clear();
                _neu.Leeren();
                Protokoll.Ereignis(nurNotfalldatei
                    ? "Mit Notfallblatt geöffnet, Hauptpasswort neu gesetzt, Notfalldatei nicht geschrieben"
                    : "Mit Notfallblatt geöffnet, Hauptpasswort neu gesetzt");
                // Reset before DialogResult, because otherwise OnFormClosing would cancel the
                // close.
                _arbeitet = false;
                DialogResult = DialogResult.OK;
            }
            catch (KdbxFehler fehler)
            {
                // Shows the format error's own message and logs only its kind.
                _meldung.Text = fehler.Message;
                Protokoll.Ereignis("Notfallblatt abgelehnt: " + fehler.Art);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // tresor is still null when opening failed, and is set when only saving failed.
                _meldung.Text = (tresor == null)
                    ? "Tresor oder Notfalldatei lassen sich nicht lesen oder schreiben."
                    : SpeichernGescheitert;
                Protokoll.Fehler("Notfallblatt", e);
            }
            catch (Exception e)
            {
                _meldung.Text = (tresor == null)
                    ? "Das Öffnen mit dem Notfallblatt hat nicht geklappt. Einzelheiten stehen im Protokoll."
                    : SpeichernGescheitert;
                Protokoll.Fehler("Notfallblatt unerwartet", e);
            }
            finally
            {
                // On any failure after opening, the vault that was opened is disposed.
                if (tresor != null) tresor.Dispose();
                // The new key bytes are wiped on every path, success included.
                if (neu != null) Array.Clear(neu, 0, neu.Length);
                _arbeitet = false;
                // Controls are touched only if the form still exists after the await.
                if (!IsDisposed)
                {
                    Cursor = Cursors.Default;
                    _abbrechen.Enabled = true;
                    KnopfAnpassen();
                }
            }
        }

        /// <summary>Prüft die Wörter vorab; gibt die Fehlermeldung zurück oder null, wenn sie passen.</summary>
        internal static string WortFehler(string[] woerter)
        {
            // Decodes the words with AusWoertern only to check them, wipes the bytes at once and
            // returns null. A FormatException yields its message; other exceptions propagate to
            // the caller.
            try
            {
                byte[] z;
                z = Wiederherstellungsschluessel.AusWoertern(woerter);
                Array.Clear(z, 0, z.Length);
                return null;
            }
            catch (FormatException e)
            {
                return e.Message;
            }
        }
    }
}
