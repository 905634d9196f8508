/*
 * Sets up a time-based code sign-in for this PC. The constructor creates a new entry from the
 * given key and shows its secret both as a QR image and as text; Bestaetigen stores the entry only
 * after the app supplies a matching code. Every close, confirmed or cancelled, empties the entry,
 * the typed code, the secret label and the QR image, so nothing can be read from the dialog
 * afterwards. The DialogResult tells whether saving succeeded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PribeNex;

namespace WelraNo.App
{
    /// <summary>
    /// Der Weg für die Code-Anmeldung: das Geheimnis erscheint als QR-Code und
    /// zusätzlich in Vierergruppen zum Abtippen, dazu das Feld für den Code aus
    /// der App. Der Weg wird erst mit einem korrekten Code auf diesem PC
    /// gespeichert. Abgebrochen bleibt nichts übrig.
    /// </summary>
    internal sealed class CodeEinrichtenDialog : Dialog
    {
        private readonly CodeEintrag _eintrag;
        private readonly Label _meldung = Bau.Meldung();
        private readonly Button _bestaetigen;
        private readonly PictureBox _qr = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.AutoSize,
            Margin = new Padding(0, 4, 0, 4),
        };
        private readonly Label _geheimnis = new Label
        {
            AutoSize = true,
            Font = new Font(FontFamily.GenericMonospace, 11, FontStyle.Bold),
            Margin = new Padding(3, 0, 0, 4),
            UseMnemonic = false,
        };
        private readonly TextBox _code = Bau.Feld(120);

        /// <summary>
        /// schluessel goes straight to CodeSchloss.Einrichten; the dialog keeps only the resulting
        /// entry.
        /// </summary>
        public CodeEinrichtenDialog(byte[] schluessel)
        {
            Text = "Code aus der App einrichten";
            Hilfeabschnitt = "code";

            string uri;
            // Einrichten returns the entry and, through uri, the link that is used only to draw
            // the QR image.
            _eintrag = CodeSchloss.Einrichten(schluessel, out uri);
            _qr.Image = QrCode.Bild(uri, 6, 4);
            uri = null;  // Der Link ist das Geheimnis; der Dialog hält ihn nicht.
            _geheimnis.Text = CodeSchloss.GeheimnisText(_eintrag);

            // Seven characters leave room for a six-digit code typed with one space, such as "123
            // 456"; Bestaetigen removes the space.
            _code.MaxLength = 7;
            // The cue banner is deferred until HandleCreated, because it is set on the native edit
            // control.
            _code.HandleCreated += delegate { Bau.CueBanner(_code, "6 Ziffern"); };

            var spalte = Bau.Spalte();
            var erklaerung = Bau.Text(
                "Scanne den QR-Code mit deiner Authentifizierungs-App, etwa Google Authenticator oder Microsoft Authenticator."
                + " Geht das nicht, tippe das Geheimnis darunter in der App ein.", 560);
            Hinweise.SetToolTip(erklaerung,
                "Die App zeigt danach alle 30 Sekunden einen neuen Code für „WelraNo“"
                + " mit dem Namen dieses PCs.");
            spalte.Controls.Add(erklaerung);
            spalte.Controls.Add(_qr);
            Hinweise.SetToolTip(_qr,
                "Mit der Authentifizierungs-App einscannen." + "\n"
                + "Der QR-Code enthält das Geheimnis dieses PCs, zeig ihn niemandem.");
            var geheimnisTitel = Bau.Beschriftung("Geheimnis zum Abtippen");
            spalte.Controls.Add(geheimnisTitel);
            spalte.Controls.Add(_geheimnis);
            Hinweise.SetToolTip(_geheimnis,
                "Dasselbe Geheimnis wie im QR-Code, in Vierergruppen. In der App als \u201ESchl\u00FCssel\u201C"
                + " eingeben, zeitbasiert.");
            Hinweise.SetToolTip(geheimnisTitel, Hinweise.GetToolTip(_geheimnis));

            var codeTitel = Bau.Beschriftung("Code aus der App");
            codeTitel.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(codeTitel);
            _code.Margin = new Padding(3, 0, 0, 0);
            spalte.Controls.Add(_code);
            Hinweise.SetToolTip(_code,
                "Der sechsstellige Code, den die App gerade für WelraNo zeigt." + "\n"
                + "Erst wenn er stimmt, wird der Weg auf diesem PC gespeichert.");
            Hinweise.SetToolTip(codeTitel, Hinweise.GetToolTip(_code));

            var nutzlos = Bau.Text(
                "Der Code \u00F6ffnet den Tresor nicht selbst: Er ist ein Schloss vor dem Schl\u00FCssel,"
                + " den Windows auf diesem PC sch\u00FCtzt.", 560);
            nutzlos.Margin = new Padding(0, 12, 0, 0);
            Hinweise.SetToolTip(nutzlos,
                "\u00C4hnlich wie die Windows-PIN. Nach 5 falschen Codes geht nur noch das Hauptpasswort." + "\n"
                + "Mehr dazu in der Hilfe (F1).");
            spalte.Controls.Add(nutzlos);
            Hinweise.SetToolTip(_meldung, "Warum es nicht weitergeht.");
            spalte.Controls.Add(_meldung);

            // Enter confirms and Escape cancels. Abbrechen closes with DialogResult.Cancel, and
            // OnFormClosed then discards the unsaved entry.
            _bestaetigen = Bau.Hauptknopf("Best\u00E4tigen", delegate { Bestaetigen(); });
            var abbrechen = Bau.Knopf("Abbrechen", delegate { Close(); });
            abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = _bestaetigen;
            CancelButton = abbrechen;
            Hinweise.SetToolTip(_bestaetigen, "Pr\u00FCft den Code und richtet den Weg auf diesem PC ein.");
            Hinweise.SetToolTip(abbrechen,
                "Schlie\u00DFt das Fenster. Es wird nichts eingerichtet; den Eintrag in der App kannst du dann l\u00F6schen.");
            var leiste = Bau.Zeile(_bestaetigen, abbrechen);
            leiste.Margin = new Padding(0, 12, 0, 0);
            Knopfleiste = leiste;
            spalte.Controls.Add(leiste);

            Controls.Add(spalte);
        }

        /// <summary>Test-Haken: der angelegte Eintrag; damit prüft ein Test den Code, den die App zeigt.</summary>
        internal CodeEintrag EintragFuerTest { get { return _eintrag; } }
        /// <summary>
        /// Reads or fills the field directly; Bestaetigen reads the same text.
        /// </summary>
        internal string Code { get { return _code.Text; } set { _code.Text = value; } }
        internal string MeldungText { get { return _meldung.Text; } }
        internal bool HatQr { get { return _qr.Image != null; } }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The hook is added here so that messages set later by Bestaetigen show or hide the
            // label automatically.
            _meldung.Visible = _meldung.Text.Length > 0;
            _meldung.TextChanged += delegate { _meldung.Visible = _meldung.Text.Length > 0; };
            _code.Focus();
        }

        /// <summary>Prüft den eingetragenen Code gegen diesen Dialog und richtet den Weg nur bei Treffer ein.</summary>
        internal void Bestaetigen()
        {
            // Spaces anywhere are removed, so "123 456" becomes "123456". The field is cleared at
            // once so the entered code does not stay in it on any of the paths below.
            string code = _code.Text.Replace(" ", "").Trim();
            _code.Clear();
            if (code.Length == 0)
            {
                _meldung.Text = "Gib den Code ein, den die App gerade zeigt.";
                _code.Focus();
                return;
            }
            // Checks the code against the entry at the time given by CodeSchloss.Uhr. Only Stimmt
            // leads on to saving; Wiederholt gets its own message, and every other result counts
            // as wrong.
            CodePruefung pruefung = CodeSchloss.Pruefen(_eintrag, code, CodeSchloss.Uhr());
            if (pruefung == CodePruefung.Wiederholt)
            {
                _meldung.Text = "Diesen Code hast du schon benutzt. Warte auf den nächsten Code der App.";
                _code.Focus();
                return;
            }
            if (pruefung != CodePruefung.Stimmt)
            {
                _meldung.Text = "Der Code stimmt nicht. Nimm den Code, den die App gerade zeigt,"
                    + " und prüf die Uhrzeit von PC und Handy.";
                _code.Focus();
                return;
            }
            try
            {
                // The entry is written on this PC only at this point, after a correct code.
                CodeSchloss.Speichern(_eintrag);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                || ex is System.Security.Cryptography.CryptographicException)
            {
                // I/O, access and cryptography failures are logged and reported, and the dialog
                // stays open without a result. Other exceptions are not caught here.
                Protokoll.Fehler("Code einrichten", ex);
                _meldung.Text = "Der Weg ließ sich auf diesem PC nicht speichern. Einzelheiten stehen im Protokoll.";
                return;
            }
            // OK is set only after a successful save, so a caller can take OK to mean the sign-in
            // is stored.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Runs on every close, including after a successful save, so the entry is emptied in
            // memory once it has been written or abandoned.
            _eintrag.Leeren();
            _code.Clear();
            _geheimnis.Text = string.Empty;
            if (_qr.Image != null)
            {
                // The image is detached from the PictureBox before it is disposed, so the control
                // never holds a disposed image.
                var bild = _qr.Image;
                _qr.Image = null;
                bild.Dispose();
            }
            base.OnFormClosed(e);
        }
    }
}
