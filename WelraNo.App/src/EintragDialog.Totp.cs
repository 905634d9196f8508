/*
 * Builds the whole entry window and runs its one-time code (TOTP) logic. The constructor adds the
 * optional banner and one label-and-input row for each field of the type. Protected fields, and
 * fields another program stored protected, go through GeheimfeldBauen. The constructor then adds
 * the browser row after URL for logins, the extra rows, the message line and a button bar that
 * changes in step-by-step report mode. TotpGeaendert turns the typed text into _totpNeu or
 * _totpFehler, and TotpEntfernen sets _totpEntfernt. AktiverTotp picks from these, and TotpZeigen
 * redraws after each change and each timer tick. Uebernehmen reads the same fields when saving.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>Der Aufbau des Eintragsfensters und der Einmalcode (TOTP) darin.</summary>
    sealed partial class EintragDialog
    {
        Button _totpEntfernen;
        Label _totpHinweis;

        /// <summary>Ist der Code schon im Eintrag gespeichert?</summary>
        bool _totpVorhanden;

        /// <summary>Wurde der Code ausdrücklich entfernt?</summary>
        bool _totpEntfernt;

        /// <summary>Was an der Eingabe nicht stimmt. Verhindert das Speichern.</summary>
        string _totpFehler;

        /// <summary>Fragt, ob der Einmalcode wirklich entfernt werden soll. Null: Rückfrage im Meldungsfenster.</summary>
        internal Func<string, bool> Bestaetigen;

        /// <summary>Prüft jede Sekunde nach, ob der Code gewechselt hat.</summary>
        Timer _totpUhr;

        /// <summary>Der Hinweis, wenn statt des Schlüssels ein einzelner Code eingetippt wurde.</summary>
        internal const string EinzelnerCodeText = "Das ist ein einzelner Code. Hier gehört der Schlüssel hinein, den die Webseite beim Einrichten der Zwei-Faktor-Anmeldung zeigt (Text unter dem QR-Code oder otpauth-Link).";

        /// <summary>Öffnet das Fenster so, wie es der Sicherheitsbericht für diesen Eintrag braucht.</summary>
        public EintragDialog(Tresor tresor, Eintrag eintrag, EintragsArt art, Befundhinweis befund)
        {
            _tresor = tresor;
            _eintrag = eintrag;
            _befund = befund;
            // For an existing entry its own type wins and the art parameter is ignored.
            _art = eintrag != null ? eintrag.Art : art;

            Text = eintrag == null
                ? "Neu: " + EintragsFelder.Anzeigename(_art)
                : EintragsFelder.Anzeigename(_art) + " ändern";

            Hilfeabschnitt = befund != null ? "bericht" : "eintraege";

            // Two columns: names on the left, inputs on the right.
            TableLayoutPanel raster = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(16) };

            // The banner spans both columns, so it sits above all field rows.
            if (befund != null)
            {
                Control streifen = StreifenBauen(befund);
                raster.Controls.Add(streifen);
                raster.SetColumnSpan(streifen, 2);
            }

            foreach (FeldDefinition f in EintragsFelder.Fuer(_art))
            {
                TextBox box = Bau.Feld(380);
                if (f.Mehrzeilig)
                {
                    box.Multiline = true;
                    box.AcceptsReturn = true;
                    box.Height = 110;
                    box.ScrollBars = ScrollBars.Vertical;
                }

                // Multiline labels are anchored to the top so they line up with the first line of
                // the tall box.
                Label feldname = f.Mehrzeilig ? new Label
                {
                    Text = f.Anzeigename,
                    AutoSize = true,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left,
                    Margin = new Padding(0, 4, 12, 8),
                }
                : new Label
                {
                    Text = f.Anzeigename,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 0, 12, 8),
                };

                // Hat ein anderes Programm das Feld geschützt gespeichert, zeigt das Fenster es verborgen.
                // Beim Klick auf das Auge lädt es das Geheimnis selbst (GeheimLaden).
                bool fremd = !f.Geschuetzt && eintrag != null && eintrag.IstGeschuetzt(f.Schluessel);

                Control eingabe = box;
                if (f.Geschuetzt || fremd)
                {
                    // Keys in _geheim are written as protected values by Uebernehmen, and only
                    // when new or changed.
                    _geheim.Add(f.Schluessel);
                    eingabe = GeheimfeldBauen(f, box);
                }
                else if (eintrag != null)
                {
                    // Only plain fields are filled here. Protected ones start empty or with the
                    // placeholder and are loaded through the eye.
                    box.Text = eintrag.LiesFeld(f.Schluessel);
                }

                // Only the bottom margin is set to 8; the margins the control already has on the
                // other sides stay.
                eingabe.Margin = new Padding(eingabe.Margin.Left, eingabe.Margin.Top, eingabe.Margin.Right, 8);
                // _felder keeps the text box itself, not the row built around it, so Uebernehmen
                // and the banner buttons reach the text directly.
                _felder[f.Schluessel] = box;

                string hinweis = Feldhinweis(f);
                if (fremd)
                {
                    hinweis += " Bleibt verborgen, bis du auf das Auge klickst, weil ein anderes Programm es geschützt gespeichert hat.";
                }
                Hinweise.SetToolTip(feldname, hinweis);
                Hinweise.SetToolTip(box, hinweis);

                raster.Controls.Add(feldname);
                raster.Controls.Add(eingabe);

                // The browser row comes directly after the URL row, and only for login entries.
                if (_art == EintragsArt.Anmeldung && f.Schluessel == "URL")
                {
                    BrowserZeile(raster);
                }
            }

            ZusatzZeilen(raster);

            Button speichern;
            Button abbrechen;
            speichern = Bau.Hauptknopf("Speichern", (s, e) => Uebernehmen());
            // Both Close and the Cancel result lead through OnFormClosing, so a generated, unsaved
            // password still triggers the question.
            abbrechen = Bau.Knopf("Abbrechen", (s, e) => Close());
            abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = speichern;
            CancelButton = abbrechen;
            Hinweise.SetToolTip(speichern, "Speichert den Eintrag im Tresor (Enter, Strg+S). Die vorige Fassung bleibt im Verlauf.");
            Hinweise.SetToolTip(abbrechen, "Schließt das Fenster. Was du hier geändert hast, wird verworfen.");

            raster.Controls.Add(new Label());
            raster.Controls.Add(_meldung);
            raster.Controls.Add(new Label());

            // Favorit-Knopf: Symbol je nach Wert.
            _favorit = _eintrag != null && _eintrag.Favorit;
            // The toggle only changes _favorit. Uebernehmen writes it to the entry.
            _favoritKnopf = Bau.Knopf("Favorit", (s, e) =>
            {
                _favorit = !_favorit;
                FavoritZeigen();
            });
            FavoritZeigen();

            _verlaufKnopf = Bau.Knopf("Verlauf …", (s, e) => VerlaufOeffnen());
            // The history button is shown only when earlier versions exist.
            _verlaufKnopf.Visible = _eintrag != null && _eintrag.Verlauf.Any();
            Hinweise.SetToolTip(_verlaufKnopf, "Zeigt frühere Fassungen dieses Eintrags und stellt eine davon wieder her. Ungespeicherte Änderungen hier gehen dabei verloren.");

            // In step-by-step mode, Skip returns Ignore and Later returns Retry, so the caller can
            // tell them apart from OK and Cancel. The favourite and history buttons are left out
            // of this bar.
            if (befund != null && befund.Nacheinander)
            {
                speichern.Text = "Speichern und nächster";
                Hinweise.SetToolTip(speichern, "Speichert den Eintrag und öffnet das nächste Problem aus dem Sicherheitsbericht (Enter, Strg+S).");

                // There is no click handler; the button's DialogResult alone closes the modal
                // window.
                Button uebergehen = Bau.Knopf("Überspringen", null);
                uebergehen.DialogResult = DialogResult.Ignore;
                Hinweise.SetToolTip(uebergehen, "Lässt den Eintrag unverändert und geht zum nächsten Problem. Dieses bleibt im Sicherheitsbericht.");

                Button spaeter = Bau.Knopf("Später", null);
                spaeter.DialogResult = DialogResult.Retry;
                Hinweise.SetToolTip(spaeter, "Legt das Problem auf später: Es bleibt im Bericht, steht hinten und wird beim Abarbeiten übersprungen.");

                abbrechen.Text = "Beenden";
                Hinweise.SetToolTip(abbrechen, "Beendet das Abarbeiten, ohne diesen Eintrag zu ändern.");

                Knopfleiste = Bau.Zeile(speichern, uebergehen, spaeter, abbrechen);
                raster.Controls.Add(Knopfleiste);
            }
            else
            {
                Knopfleiste = Bau.Zeile(speichern, abbrechen, _favoritKnopf, _verlaufKnopf);
                raster.Controls.Add(Knopfleiste);
            }

            // Offered only for stored entries that are not already in the trash.
            if (_eintrag != null && !_tresor.IstImPapierkorb(_eintrag))
            {
                bool nacheinander = befund != null && befund.Nacheinander;
                _papierkorbKnopf = Bau.Knopf(nacheinander ? "In den Papierkorb und nächster" : "In den Papierkorb", (s, e) => InPapierkorb());
                if (_papierkorbKnopf is Stilknopf symbolisch) { symbolisch.Symbol = "delete"; }
                _papierkorbKnopf.Margin = new Padding(24, 0, 0, 0);
                Hinweise.SetToolTip(_papierkorbKnopf, nacheinander
                    ? "Legt den Eintrag nach einer Rückfrage in den Papierkorb und öffnet das nächste Problem. Im Hauptfenster holst du ihn mit „Rückgängig“ zurück."
                    : "Legt den Eintrag nach einer Rückfrage in den Papierkorb und schließt das Fenster. Im Hauptfenster holst du ihn mit „Rückgängig“ zurück.");
                Knopfleiste.Controls.Add(_papierkorbKnopf);
                // A row to spare for every control: Mono's table layout throws instead of adding
                // the row that the spanning bar wraps into.
                raster.RowCount = raster.Controls.Count;
                // The button bar spans both columns like the banner.
                raster.SetColumnSpan(Knopfleiste, 2);
            }

            Controls.Add(raster);
        }

        /// <summary>Der Knopf „Entfernen“ neben dem Einmalcode, für Tests.</summary>
        internal Button TotpEntfernenFuerTest { get { return _totpEntfernen; } }

        /// <summary>Drückt „Entfernen“ beim Einmalcode, für Tests.</summary>
        internal void TotpEntfernenAusloesen()
        {
            TotpEntfernen();
        }

        /// <summary>Prüft die Eingabe im TOTP-Feld und merkt sich den neuen Schlüssel oder den Fehler.</summary>
        void TotpGeaendert()
        {
            // Both results are reset, then set again from the current text. An empty field leaves
            // both null, so the stored key stays active unless it was removed.
            string eingabe = _totpFeld.Text.Trim();
            _totpFehler = null;
            _totpNeu = null;

            if (eingabe.Length > 0)
            {
                // A plain 6- to 8-digit code is turned down before the text is tried as a key.
                if (IstEinzelnerCode(eingabe))
                {
                    _totpFehler = EinzelnerCodeText;
                }
                else if (Totp.TryParse(eingabe, out Totp neu))
                {
                    _totpNeu = neu;
                    // A readable new key cancels an earlier removal, so the saved result is
                    // replacement, not deletion.
                    _totpEntfernt = false;
                }
                else
                {
                    // Unreadable text is checked for the Steam form only to choose the message.
                    _totpFehler = Totp.IstSteam(eingabe)
                        ? "Steam-Codes werden nicht unterstützt. Der Einmalcode im Eintrag bleibt unverändert, trag hier nichts ein."
                        : "Link oder Schlüssel für den Einmalcode nicht lesbar. Prüf die Eingabe oder leere das Feld, dann bleibt der vorhandene Einmalcode.";
                }
            }

            TotpZeigen();
        }

        /// <summary>Sieht der Text aus wie ein einzelner 6- bis 8-stelliger Code statt wie ein Schlüssel?</summary>
        internal static bool IstEinzelnerCode(string text)
        {
            // Spaces and hyphens are dropped before counting. Example: "123 456" becomes "123456",
            // six digits, so it returns true. "12345" and "123456789" return false, as does null.
            string ziffern = (text ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
            return ziffern.Length >= 6 && ziffern.Length <= 8 && ziffern.All(c => c >= '0' && c <= '9');
        }

        /// <summary>Entfernt den Einmalcode nach einer Rückfrage. Gilt erst nach Speichern.</summary>
        void TotpEntfernen()
        {
            // The question appears only when a stored key exists and is not already marked for
            // removal. Otherwise the method only clears the typed input.
            if (_totpVorhanden && !_totpEntfernt)
            {
                // Bestaetigen replaces the message box when it is set.
                Func<string, bool> fragen = Bestaetigen ?? (t => Meldung.Zeige(this, t, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes);
                if (!fragen("Den Einmalcode (TOTP) aus diesem Eintrag entfernen?\n\nOhne das Geheimnis lässt sich der Code nicht mehr berechnen. Die Änderung gilt erst nach Speichern."))
                {
                    return;
                }
                _totpEntfernt = true;
            }

            // Dropping the typed key and error means AktiverTotp is null after a removal, or falls
            // back to the stored key.
            _totpNeu = null;
            _totpFehler = null;
            _totpFeld.Clear();
            TotpZeigen();
        }

        /// <summary>Der Schlüssel, dessen Code gezeigt und kopiert wird, oder null.</summary>
        // Priority: a pending removal hides everything, then a newly typed key, then the stored
        // one.
        Totp AktiverTotp => _totpEntfernt ? null : (_totpNeu ?? _totp);

        /// <summary>Zeigt den aktuellen Code mit den restlichen Sekunden und stellt die Knöpfe passend.</summary>
        void TotpZeigen()
        {
            // Entries without a TOTP row have no label, so nothing is drawn.
            if (_totpCode == null) { return; }

            Totp aktiv = AktiverTotp;

            if (_totpFehler != null)
            {
                // For a single code the label stays empty, because the visible hint line explains
                // the problem.
                _totpCode.Text = _totpFehler == EinzelnerCodeText ? string.Empty : "Eingabe nicht lesbar";
            }
            else if (aktiv == null)
            {
                _totpCode.Text = _totpEntfernt ? "wird beim Speichern entfernt" : string.Empty;
            }
            else
            {
                // The code and the remaining seconds come from the same instant, so they match.
                DateTime jetzt = DateTime.UtcNow;
                string code = aktiv.Code(jetzt);
                // The code is split in the middle. Example: "123456" with 17 seconds left shows
                // "123 456  (17 s)"; for seven digits, mitte is 3, giving "123 4567".
                int mitte = code.Length / 2;
                _totpCode.Text = code.Substring(0, mitte) + " " + code.Substring(mitte) + "  (" + aktiv.RestSekunden(jetzt) + " s)";
            }

            _totpHinweis.Text = _totpFehler ?? string.Empty;
            _totpHinweis.Visible = _totpFehler != null;
            // Copying is offered only for a readable active key. Remove is offered for a typed key
            // or for a stored key not yet marked for removal.
            _totpKopieren.Visible = aktiv != null && _totpFehler == null;
            _totpEntfernen.Visible = _totpNeu != null || (_totpVorhanden && !_totpEntfernt);
        }

        /// <summary>Kopiert den aktuellen Einmalcode in die Zwischenablage.</summary>
        internal void TotpKopieren()
        {
            // Without an active key or without a clipboard nothing is copied and no message is
            // shown.
            Totp aktiv = AktiverTotp;
            if (aktiv == null || Ablage == null) { return; }

            // The code is computed at the moment of copying, wrapped in a GeschuetzterWert and
            // disposed after it is handed to the clipboard.
            using (GeschuetzterWert code = GeschuetzterWert.AusText(aktiv.Code(DateTime.UtcNow)))
            {
                try
                {
                    Ablage.Kopieren(code);
                }
                catch (ExternalException)
                {
                    // A busy clipboard raises ExternalException. The user gets a message and can
                    // try again.
                    _meldung.Text = "Die Zwischenablage ist gerade belegt. Versuch es gleich noch einmal.";
                }
            }
        }
    }
}
