/*
 * Dialog that sets up a quick unlock method on this PC after confirming the master password.
 * Einrichten derives a key from the typed password and compares it with the key of the open vault.
 * Only on a match does it hand a plain copy of that key to Schnellentsperren.WegEinrichten. While
 * setup runs, _laeuft disables the controls and makes OnFormClosing refuse to close. The dialog
 * ends with OK only when setup reports success; otherwise the message label explains why.
 */
using System;
using System.Windows.Forms;
using WelraNo.Sicherheit;

namespace WelraNo.App
{
    // Richtet Windows Hello, Handy oder Code fuer das Entsperren auf DIESEM PC ein.
    internal sealed class SchnellentsperrenEinrichtenDialog : Dialog
    {
        /// <summary>
        /// Also used in the setup button tooltip. Any value without its own case is named as the
        /// master password.
        /// </summary>
        internal static string WegName(EntsperrWeg weg)
        {
            switch (weg)
            {
                case EntsperrWeg.Hello: return "Windows Hello (PIN oder Fingerabdruck)";
                case EntsperrWeg.Handy: return "Freigabe per Handy";
                case EntsperrWeg.Code: return "Code aus der Authentifizierungs-App";
                default: return "Hauptpasswort";
            }
        }

        /// <summary>
        /// Values without a case of their own get no introduction text.
        /// </summary>
        private static string Einleitung(EntsperrWeg weg)
        {
            switch (weg)
            {
                case EntsperrWeg.Hello:
                    return "Gib dein Hauptpasswort ein, um Windows Hello auf diesem PC zum Entsperren einzurichten. "
                        + "Danach fragt Windows bis zu dreimal nach deiner PIN oder deinem Finger: einmal zum Anlegen, zweimal zum Prüfen.";
                case EntsperrWeg.Handy:
                    return "Gib dein Hauptpasswort ein, um diesen PC mit WelraNo auf deinem Handy zu koppeln.";
                case EntsperrWeg.Code:
                    return "Gib dein Hauptpasswort ein, um den Code aus deiner Authentifizierungs-App auf diesem PC einzurichten.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Key of the open vault. The dialog compares it and copies its bytes but never disposes
        /// it.
        /// </summary>
        private readonly GeschuetzterWert _aktuellerSchluessel;
        private readonly EntsperrWeg _weg;
        private readonly TextBox _passwort = Bau.Geheimfeld(360);
        private readonly Label _meldung = Bau.Meldung();
        private readonly Button _einrichten;
        private readonly Button _abbrechen;
        // Solange das Einrichten läuft, schliesst sich das Fenster nicht.
        private bool _laeuft;

        public SchnellentsperrenEinrichtenDialog(GeschuetzterWert aktuellerSchluessel, EntsperrWeg weg)
        {
            _aktuellerSchluessel = aktuellerSchluessel;
            _weg = weg;
            Text = "Schnelles Entsperren einrichten";
            Hilfeabschnitt = "einstellungen";

            var inhalt = Bau.Spalte();

            var einleitung = Bau.Text(Einleitung(weg), 560);
            Hinweise.SetToolTip(einleitung, "Eingerichtet wird nur auf diesem PC. "
                + "Nach einem Wechsel des Hauptpassworts oder fünf Fehlversuchen geht wieder nur das Hauptpasswort.");
            inhalt.Controls.Add(einleitung);

            var passwortEtikett = Bau.Beschriftung("Hauptpasswort");
            var passwortZeile = PasswortFeld.Zeile(_passwort, Hinweise);
            Hinweise.SetToolTip(_passwort, "Das Hauptpasswort, mit dem du den Tresor geöffnet hast.");
            Hinweise.SetToolTip(passwortEtikett, Hinweise.GetToolTip(_passwort));
            inhalt.Controls.Add(passwortEtikett);
            inhalt.Controls.Add(passwortZeile);

            Hinweise.SetToolTip(_meldung, "Warum es nicht weitergeht.");
            inhalt.Controls.Add(_meldung);

            // The handler awaits Einrichten. Its re-entry check ignores further clicks or Enter
            // presses while setup runs.
            _einrichten = Bau.Hauptknopf("Einrichten", async (s, e) => await Einrichten());
            _abbrechen = Bau.Knopf("Abbrechen", (s, e) => Close());
            // Closing through this button or Escape returns Cancel.
            _abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = _einrichten;
            CancelButton = _abbrechen;
            Hinweise.SetToolTip(_einrichten, "Prüft das Hauptpasswort und richtet „"
                + WegName(weg) + "“ auf diesem PC ein.");
            Hinweise.SetToolTip(_abbrechen, "Schließt das Fenster. Es wird nichts eingerichtet.");

            var leiste = Bau.Zeile(_einrichten, _abbrechen);
            leiste.Margin = new Padding(0, 12, 0, 0);
            Knopfleiste = leiste;
            inhalt.Controls.Add(leiste);

            Controls.Add(inhalt);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The message label stays hidden while empty and from here on follows every change of
            // its text.
            _meldung.Visible = _meldung.Text.Length > 0;
            _meldung.TextChanged += (s, a) => _meldung.Visible = _meldung.Text.Length > 0;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Blocks every close while setup runs, including the title bar button.
            if (_laeuft)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The typed password is removed from the field however the dialog ends.
            _passwort.Clear();
            base.OnFormClosed(e);
        }

        internal async System.Threading.Tasks.Task Einrichten()
        {
            if (_laeuft)
                return;
            // With no key, or an already cleared key, there is nothing to compare or copy, so the
            // dialog closes with Cancel.
            if (_aktuellerSchluessel == null || _aktuellerSchluessel.IstGeleert)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }
            if (_passwort.TextLength == 0)
            {
                _meldung.Text = "Gib dein Hauptpasswort ein.";
                _passwort.Focus();
                return;
            }

            // Abgleich wie beim Entsperren: Schluessel aus dem Hauptpasswort ableiten
            // und mit dem aktuellen vergleichen.
            bool passt;
            using (var eingabe = GeschuetzterWert.AusText(_passwort.Text))
            {
                // Derives the key the same way as when unlocking, so a correct password produces
                // bytes equal to the current key.
                var versuch = ZusammengesetzterSchluessel.AusHauptpasswort(eingabe);
                try
                {
                    using (var einmalig = GeschuetzterWert.AusBytes(versuch))
                        passt = einmalig.GleichWie(_aktuellerSchluessel);
                }
                finally
                {
                    // The derived bytes are zeroed even if the comparison throws.
                    System.Array.Clear(versuch, 0, versuch.Length);
                }
            }
            // Cleared after every attempt, so a wrong password has to be typed again in full.
            _passwort.Clear();
            if (!passt)
            {
                _meldung.Text = "Das Hauptpasswort stimmt nicht.";
                _passwort.Focus();
                return;
            }

            _meldung.Text = string.Empty;
            _laeuft = true;
            // Controls are disabled before the await, because setup may show its own windows with
            // this dialog as owner.
            _einrichten.Enabled = _abbrechen.Enabled = _passwort.Enabled = false;
            UseWaitCursor = true;

            // Setup receives a plain byte copy, zeroed in finally, not the protected value itself.
            var kopie = _aktuellerSchluessel.KlarBytes();
            EinrichtErgebnis ergebnis;
            try
            {
                // A null result from setup counts as cancelled.
                ergebnis = await Schnellentsperren.WegEinrichten(_weg, kopie, this)
                    ?? EinrichtErgebnis.Abgebrochen();
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Schnelles Entsperren einrichten", ex);
                // Any exception is logged and turned into a failure result with a general message.
                ergebnis = EinrichtErgebnis.Fehler("Das Einrichten hat nicht geklappt. Einzelheiten stehen im Protokoll.");
            }
            finally
            {
                Array.Clear(kopie, 0, kopie.Length);
                _laeuft = false;
                // The form may have been disposed during the await, so controls are only touched
                // while it still exists.
                if (!IsDisposed)
                {
                    _einrichten.Enabled = _abbrechen.Enabled = _passwort.Enabled = true;
                    UseWaitCursor = false;
                }
            }

            // Nothing more to show once the form is gone.
            if (IsDisposed)
                return;
            if (ergebnis.Eingerichtet)
            {
                Protokoll.Ereignis($"Schnellentsperren eingerichtet ({_weg})");
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // A failure without its own message is reported as a cancel.
            _meldung.Text = ergebnis.Meldung ?? "Abgebrochen. Es wurde nichts eingerichtet.";
            _passwort.Focus();
        }
    }
}
