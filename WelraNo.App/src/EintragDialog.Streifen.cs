/*
 * Builds the banner shown when the window is opened for a security-report finding and guards
 * against losing a generated password. The buttons shown depend on the finding and the entry type:
 * generate a password, open the change page, or switch the address to https. StreifenErzeugen
 * fills the password field, tries to copy the value and sets _streifenErzeugt. Once that flag is
 * set, OnFormClosing asks whether to save before any close other than OK or Abort. A Yes answer
 * goes through Uebernehmen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Der gelbe Streifen oben und die Nachfrage beim Schließen des Fensters.</summary>
    sealed partial class EintragDialog
    {
        /// <summary>
        /// Lays out the banner from top to bottom: bold finding text, optional progress line, then
        /// one row of buttons.
        /// </summary>
        Control StreifenBauen(Befundhinweis befund)
        {
            FlowLayoutPanel streifen = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 12),
                Dock = DockStyle.Fill,
                BackColor = Farbschema.Farbe(System.Drawing.Color.FromArgb(255, 244, 206)),
            };

            Label text = new Label
            {
                Text = befund.Text,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(560, 0),
                Margin = new Padding(0, 0, 0, 6),
                ForeColor = Farbschema.Farbe(System.Drawing.Color.FromArgb(35, 45, 58)),
            };
            // The bold font is derived from the window's font, so it follows the window's size and
            // family.
            text.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            Hinweise.SetToolTip(text, "Was der Sicherheitsbericht zu diesem Eintrag gefunden hat und wie du es behebst.");
            streifen.Controls.Add(text);
            // The label is kept so the banner text can be read later.
            _streifenText = text;

            if (!string.IsNullOrEmpty(befund.Fortschritt))
            {
                Label fortschritt = new Label { Text = befund.Fortschritt, AutoSize = true, Margin = new Padding(0, 0, 0, 6), ForeColor = text.ForeColor };
                Hinweise.SetToolTip(fortschritt, "Wie weit das Abarbeiten ist. Erledigt ist ein Problem, sobald der Sicherheitsbericht es nicht mehr findet.");
                streifen.Controls.Add(fortschritt);
            }

            List<Control> knoepfe = new List<Control>();
            // Generating is offered only for login entries and only when the finding asks for it.
            if (befund.Erzeugen && _art == EintragsArt.Anmeldung)
            {
                Button erzeugen = Bau.Knopf("Erzeugen …", (s, e) => StreifenErzeugen());
                Hinweise.SetToolTip(erzeugen, "Erzeugt ein neues Passwort mit dem Generator, setzt es ein und kopiert es für die Webseite.");
                knoepfe.Add(erzeugen);
            }

            if (!string.IsNullOrEmpty(befund.AenderungsAdresse))
            {
                Button oeffnen = Bau.Knopf("Passwort auf der Webseite ändern", (s, e) => StreifenWebseite());
                Hinweise.SetToolTip(oeffnen, "Öffnet " + befund.AenderungsAdresse + "; viele Seiten leiten von dort auf ihre Seite zum Passwortändern.");
                knoepfe.Add(oeffnen);
            }

            // Eine gefundene https-Alternative wird als Knopf angeboten, nicht still umgestellt.
            if (!string.IsNullOrEmpty(befund.HttpsAdresse) && _art == EintragsArt.Anmeldung)
            {
                // The button only writes the https address into the URL box. Nothing is stored
                // until the entry is saved.
                Button umstellen = Bau.Knopf("Auf https umstellen", (s, e) => _felder["URL"].Text = befund.HttpsAdresse);
                Hinweise.SetToolTip(umstellen, "Setzt im Feld Webseite " + befund.HttpsAdresse + " ein. Gilt erst nach Speichern.");
                knoepfe.Add(umstellen);
            }

            // The button row is added only when at least one button applies.
            if (knoepfe.Count > 0)
            {
                FlowLayoutPanel zeile = Bau.Zeile(knoepfe.ToArray());
                zeile.BackColor = System.Drawing.Color.Transparent;
                streifen.Controls.Add(zeile);
            }

            return streifen;
        }

        /// <summary>Der Text des Streifens, für Tests.</summary>
        internal string StreifenText => _streifenText == null ? null : _streifenText.Text;

        /// <summary>Erzeugt das neue Passwort und kopiert es in die Zwischenablage, damit es gleich ins Web-Formular kann.</summary>
        internal void StreifenErzeugen()
        {
            // Entry types without a password field do nothing here.
            if (!_felder.TryGetValue("Password", out TextBox box)) { return; }

            // GeneratorErsatz replaces the generator dialog when it is set.
            if (GeneratorErsatz != null) { box.Text = GeneratorErsatz(); }
            else { Erzeugen(box); }

            // Nothing counts as generated when the password field was never changed or is now
            // empty, for example after cancelling the generator on an untouched field.
            if (!_geaenderteGeheimnisse.Contains("Password") || box.Text.Length == 0)
                return;

            // From here on, closing without saving triggers the question in OnFormClosing.
            _streifenErzeugt = true;
            if (Ablage == null)
            {
                _meldung.Text = "Neues Passwort eingesetzt. Ändere es auf der Webseite, dann Speichern.";
                return;
            }

            // A busy clipboard raises ExternalException. The password stays in the field and only
            // the message changes.
            try
            {
                using (GeschuetzterWert erzeugt = GeschuetzterWert.AusText(box.Text))
                {
                    Ablage.Kopieren(erzeugt);
                }
                _meldung.Text = "Neues Passwort eingesetzt und kopiert. Ändere es auf der Webseite, dann Speichern.";
            }
            catch (ExternalException)
            {
                _meldung.Text = "Neues Passwort eingesetzt. Die Zwischenablage ist gerade belegt.";
            }
        }

        // Ist ein erzeugtes Passwort noch nicht gespeichert, fragt das Fenster nach, egal auf welchem Weg es
        // geschlossen wird: Abbrechen, Fenster-X, Alt+F4 oder von außen.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Im Papierkorb ist er fertig verarbeitet. Die Antwort auf die Rückfrage danach wäre eine zweite
            // Nachfrage zum selben Eintrag.
            if (DialogResult != DialogResult.OK && DialogResult != DialogResult.Abort
                && _streifenErzeugt && _felder.TryGetValue("Password", out TextBox box) && box.Text.Any())
            {
                // NochSpeichernFragen replaces the message box when it is set. The question
                // appears only when the password field still holds text.
                DialogResult antwort = NochSpeichernFragen == null ? Meldung.Zeige(this, NochSpeichernText, Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation) : NochSpeichernFragen(NochSpeichernText);

                if (antwort == DialogResult.Yes)
                {
                    // Speichern prüft Pflichtfelder selbst und kann noch abbrechen.
                    Uebernehmen();
                    // Uebernehmen can stop at the title or TOTP check and leave DialogResult
                    // unchanged. In that case the close is cancelled and its message stays
                    // visible.
                    if (DialogResult != DialogResult.OK) { e.Cancel = true; }
                }
                else if (antwort != DialogResult.No)
                {
                    // Abbrechen: Das Fenster bleibt offen.
                    e.Cancel = true;
                    // Clears a result such as Cancel from the Abbrechen button, so it does not
                    // linger while the window stays open.
                    DialogResult = DialogResult.None;
                }
            }

            // The base call runs in every case, so other FormClosing handlers still see the event
            // and its Cancel state.
            base.OnFormClosing(e);
        }

        /// <summary>„Passwort auf der Webseite ändern“: öffnet die Änderungsadresse aus dem Sicherheitsbericht im Browser.</summary>
        void StreifenWebseite()
        {
            // The page opens in the browser set for this entry. A non-null return is an error text
            // and is shown in place of the success message.
            string fehler = Webstart.Oeffnen(this, Webstart.KennungFuer(_eintrag), _befund.AenderungsAdresse);
            _meldung.Text = fehler == null ? "Die Webseite ist geöffnet. Ändere dort das Passwort und speichere es danach hier." : fehler;
        }


        /// <summary>Der Text der Rückfrage beim Schließen des Fensters, für Tests.</summary>
        internal const string NochSpeichernText = "Das neu erzeugte Passwort ist noch nicht gespeichert. Hast du es auf der Webseite schon geändert, fehlt es sonst im Tresor.\n\nJetzt speichern?";
    }
}
