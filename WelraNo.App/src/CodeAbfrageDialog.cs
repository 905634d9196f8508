/*
 * Asks for the second-factor code during a master-password change. The caller shows the dialog
 * and, when it returns DialogResult.OK, reads the trimmed code from Code.
 */
using System;
using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>
    /// Fragt den Mail-Code oder den Authenticator-Code ab, wenn der Server ihn
    /// im Hauptpasswort-Wechsel verlangt, weil für das Konto der zweite
    /// Faktor eingeschaltet ist.
    /// </summary>
    internal sealed class CodeAbfrageDialog : Dialog
    {
        private readonly TextBox _code = Bau.Feld(120);
        private readonly Label _meldung = Bau.Meldung();

        /// <summary>
        /// anlass becomes the explanation text and meldung an initial message in the error label. A
        /// null meldung shows nothing.
        /// </summary>
        public CodeAbfrageDialog(string anlass, string meldung)
        {
            Text = "Code für den zweiten Faktor";
            Hilfeabschnitt = "konto";

            var spalte = Bau.Spalte();
            var erklaerung = Bau.Text(anlass, 560);
            Hinweise.SetToolTip(erklaerung,
                "Der Server verlangt den Code, weil für dein Konto der zweite Faktor eingeschaltet ist.");
            spalte.Controls.Add(erklaerung);

            var titel = Bau.Beschriftung("6-stelliger Code");
            spalte.Controls.Add(titel);

            _code.MaxLength = 8;
            spalte.Controls.Add(_code);

            _meldung.Text = meldung ?? "";
            spalte.Controls.Add(_meldung);

            var weiter = Bau.Hauptknopf("Weiter", delegate { Weiter(); });
            var spaeter = Bau.Knopf("Sp\u00E4ter", delegate { Close(); });
            // With DialogResult.Cancel, the Close in the handler ends the dialog as cancelled, and
            // Code stays null.
            spaeter.DialogResult = DialogResult.Cancel;
            AcceptButton = weiter;
            CancelButton = spaeter;
            var leiste = Bau.Zeile(weiter, spaeter);
            leiste.Margin = new System.Windows.Forms.Padding(0, 12, 0, 0);
            spalte.Controls.Add(leiste);

            Controls.Add(spalte);
            Hinweise.SetToolTip(_code, "Der aktuelle Code aus deiner Authenticator-App, sechs Ziffern.");
            Hinweise.SetToolTip(titel, Hinweise.GetToolTip(_code));
            Hinweise.SetToolTip(_meldung, "Warum der Code nicht angenommen wurde.");
            Hinweise.SetToolTip(weiter, "Schickt den Code an den Server und stellt das neue Hauptpasswort dort um.");
            Hinweise.SetToolTip(spaeter,
                "Das Hauptpasswort ist schon geändert. Das Umstellen beim Server holst du später unter Extras → Konto und Abgleich nach.");
        }

        /// <summary>
        /// Set only in Weiter after a non-empty trimmed entry; it stays null when the dialog is
        /// cancelled or closed otherwise.
        /// </summary>
        public string Code { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Shows the label only if an initial message was passed. Weiter sets Visible itself,
            // because this dialog has no TextChanged hook.
            _meldung.Visible = _meldung.Text.Length > 0;
            _code.Select();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Clears the typed code from the text box on every close; the value already copied
            // into Code is not affected.
            _code.Clear();
            base.OnFormClosed(e);
        }

        private void Weiter()
        {
            // Only the surrounding spaces are removed. Digits and length are not checked here.
            var text = _code.Text.Trim();
            if (text.Length == 0)
            {
                _meldung.Text = "Trag den Code aus der App ein.";
                _meldung.Visible = true;
                return;
            }
            Code = text;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
