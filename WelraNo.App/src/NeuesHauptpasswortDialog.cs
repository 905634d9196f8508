/*
 * Asks for either the new or the previous master password and checks it by decrypting a private
 * copy of the server's vault bytes on a background task. A successful check stores the decrypted
 * vault and the password as a one-time result and sets DialogResult to OK; the caller collects it
 * through Uebernehmen and then owns its disposal. The flags _prueft and _entsorgt coordinate the
 * running check with Dispose, so the byte copy is zeroed only after the background read has
 * finished. The password box is cleared whenever the form closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Abgleich;
using WelraNo.Kdbx;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App
{
    /// <summary>
    /// Nimmt das neue oder das bisherige Hauptpasswort entgegen und prüft es gegen den unveränderten Stand vom Server.
    /// </summary>
    internal sealed class NeuesHauptpasswortDialog : Dialog
    {
        /// <summary>Entschlüsselt den Tresor vom Server; austauschbar.</summary>
        internal static Func<byte[], byte[], Tresor> Lesen = KdbxDatei.Lesen;

        /// <summary>
        /// Private copy of the server bytes. It is zeroed on dispose, or, if a check is still
        /// running then, in that check's finally block instead.
        /// </summary>
        private readonly byte[] _daten;
        private readonly TextBox _passwort = Bau.Geheimfeld(360);
        private readonly Label _meldung = Bau.Meldung();
        private readonly Button _uebernehmen;
        private readonly Button _spaeter;
        /// <summary>
        /// Result waiting for Uebernehmen. If nobody collects it, Verwerfen disposes it.
        /// </summary>
        private Antwort _antwort;
        /// <summary>
        /// True while decryption runs. It blocks a second start (for example a repeated Enter) and
        /// keeps Dispose from zeroing _daten under the running read.
        /// </summary>
        private bool _prueft;
        /// <summary>
        /// Set by Dispose so that a check finishing afterwards knows it must zero _daten itself.
        /// </summary>
        private bool _entsorgt;
        private readonly bool _bisheriges;

        /// <summary>Der geprüfte Serverstand samt zu ihm gehörendem Hauptpasswort.</summary>
        internal sealed class Antwort
        {
            public Tresor Tresor;
            public GeschuetzterWert Passwort;
        }

        public NeuesHauptpasswortDialog(ServerDatei fern, bool bisheriges = false) : base()
        {
            if (fern == null || fern.Daten == null)
            {
                throw new ArgumentNullException(nameof(fern));
            }
            // Cloning gives the dialog its own array, so zeroing it later leaves the caller's
            // fern.Daten untouched.
            _daten = (byte[])fern.Daten.Clone();
            _bisheriges = bisheriges;
            Text = bisheriges ? "Bisheriges Hauptpasswort" : "Neues Hauptpasswort";
            Hilfeabschnitt = "konto";

            FlowLayoutPanel spalte = Bau.Spalte();
            Label text = Bau.Text(bisheriges
                ? "Der Stand auf dem Server ist noch mit deinem bisherigen Hauptpasswort verschlüsselt: Ein anderes Gerät hat ihn hochgeladen, bevor dein neues hier abgeglichen war. Gib das bisherige ein, dann übernimmt das Programm den Stand. Dein neues Hauptpasswort bleibt."
                : "Auf einem anderen Gerät wurde das Hauptpasswort geändert. Gib das neue ein, dann gilt es auch hier.", 560);
            Hinweise.SetToolTip(text, bisheriges
                ? "Danach lädt das Programm den Tresor mit deinem neuen Hauptpasswort hoch. Die anderen Geräte fragen dann einmal nach dem neuen."
                : "Dein Tresor auf dem Server ist schon mit dem neuen Hauptpasswort verschlüsselt.\nDanach öffnest du ihn auch auf diesem PC mit dem neuen, das bisherige gilt hier nicht mehr.");
            spalte.Controls.Add(text);
            Label beschriftung = Bau.Beschriftung(bisheriges ? "Bisheriges Hauptpasswort" : "Neues Hauptpasswort");
            spalte.Controls.Add(beschriftung);
            spalte.Controls.Add(PasswortFeld.Zeile(_passwort, Hinweise));
            Hinweise.SetToolTip(_passwort, bisheriges
                ? "Das Hauptpasswort, das vor deiner letzten Änderung galt."
                : "Das Hauptpasswort, das du auf dem anderen Gerät festgelegt hast.");
            // The caption shows the same tooltip as the field it labels.
            Hinweise.SetToolTip(beschriftung, Hinweise.GetToolTip(_passwort));
            Hinweise.SetToolTip(_meldung, "Warum es nicht weitergeht.");
            spalte.Controls.Add(_meldung);

            _uebernehmen = Bau.Hauptknopf("Übernehmen", (s, e) => PruefenAnstossen());
            _spaeter = Bau.Knopf("Später", (s, e) => Close());
            _spaeter.DialogResult = DialogResult.Cancel;
            AcceptButton = _uebernehmen;
            CancelButton = _spaeter;
            Hinweise.SetToolTip(_uebernehmen, bisheriges
                ? "Prüft das Passwort am Tresor vom Server und übernimmt den Stand (Enter). Die Tresordatei auf diesem PC behält dein neues Hauptpasswort.\nDas dauert etwa eine Sekunde."
                : "Prüft das Passwort am Tresor vom Server und verschlüsselt danach auch die Tresordatei auf diesem PC damit (Enter).\nDas dauert etwa eine Sekunde.");
            Hinweise.SetToolTip(_spaeter, "Schließt das Fenster (Esc). Bis du das neue Hauptpasswort eingibst, ruht der Abgleich; F5 fragt erneut.\nDeine Daten bleiben auf diesem PC gespeichert.");
            FlowLayoutPanel knoepfe = Bau.Zeile(_uebernehmen, _spaeter);
            knoepfe.Margin = new System.Windows.Forms.Padding(0, 12, 0, 0);
            spalte.Controls.Add(knoepfe);
            Controls.Add(spalte);
        }

        /// <summary>Gibt den geprüften Serverstand samt Passwort heraus; nur einmal (der Aufrufer räumt ihn dann weg).</summary>
        internal Antwort Uebernehmen()
        {
            // One-time handoff: a second call returns null. Once handed over, Verwerfen finds
            // nothing, so the caller must dispose the vault and the password.
            Antwort a = _antwort;
            _antwort = null;
            return a;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The message label is shown only when it has text, and the TextChanged handler keeps
            // it that way.
            _meldung.Visible = _meldung.Text.Length > 0;
            _meldung.TextChanged += (s, a) => _meldung.Visible = _meldung.Text.Length > 0;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Clears the typed password on every close, whichever button or key caused it.
            _passwort.Clear();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // With disposing false, the managed clean-up below is skipped.
            if (disposing)
            {
                Verwerfen();
                _entsorgt = true;
                // While a check runs, the background read still uses _daten, so zeroing is left to
                // that check's finally block.
                if (!_prueft)
                {
                    Array.Clear(_daten, 0, _daten.Length);
                }
            }
            base.Dispose(disposing);
        }

        private void Verwerfen()
        {
            if (_antwort == null)
            {
                return;
            }
            _antwort.Tresor?.Dispose();
            _antwort.Passwort?.Dispose();
            _antwort = null;
        }

        /// <summary>
        /// As an async void click handler, it catches everything here. It logs the error and shows
        /// a message only if the form still exists.
        /// </summary>
        private async void PruefenAnstossen()
        {
            try
            {
                await Pruefen();
            }
            catch (Exception ausnahme)
            {
                Protokoll.Fehler("Neues Hauptpasswort prüfen", ausnahme);
                if (!IsDisposed)
                {
                    _meldung.Text = "Das Prüfen hat nicht geklappt. Einzelheiten stehen im Protokoll.";
                }
            }
        }

        internal async Task Pruefen()
        {
            // Ignores a second trigger while a check is already running.
            if (_prueft)
            {
                return;
            }
            // An empty field only produces a hint and moves the focus; no state changes.
            if (_passwort.TextLength == 0)
            {
                _meldung.Text = _bisheriges ? "Gib das bisherige Hauptpasswort ein." : "Gib das neue Hauptpasswort ein.";
                _passwort.Focus();
                return;
            }

            // Marks the check as running and locks the inputs before the first await.
            _prueft = true;
            _meldung.Text = string.Empty;
            _uebernehmen.Enabled = _passwort.Enabled = false;
            UseWaitCursor = true;
            GeschuetzterWert pw = GeschuetzterWert.AusText(_passwort.Text);
            // The derived key is zeroed in finally whatever the outcome; pw is disposed on every
            // path except success, where it goes into the result.
            byte[] k = ZusammengesetzterSchluessel.AusHauptpasswort(pw);
            Tresor fremd = null;
            string fehler = null;
            try
            {
                // Runs the replaceable Lesen off the UI thread with the copied bytes and the key.
                fremd = await Task.Run(() => Lesen(_daten, k));
            }
            catch (KdbxFehler ausnahme) when (ausnahme.Art == KdbxFehlerArt.FalschesHauptpasswort)
            {
                fehler = "Dieses Hauptpasswort öffnet den Tresor vom Server nicht. Versuch es noch einmal.";
            }
            catch (KdbxFehler ausnahme)
            {
                Protokoll.Ereignis("Neues Hauptpasswort: Serverstand nicht lesbar: " + ausnahme.Art);
                fehler = ausnahme.Message;
            }
            catch (Exception ausnahme)
            {
                Protokoll.Fehler("Neues Hauptpasswort prüfen", ausnahme);
                fehler = "Der Tresor vom Server ließ sich nicht prüfen. Einzelheiten stehen im Protokoll. Versuch es später noch einmal.";
            }
            finally
            {
                Array.Clear(k, 0, k.Length);
                // Reset before any UI checks. If Dispose ran during the await, it skipped zeroing,
                // so that happens here.
                _prueft = false;
                if (_entsorgt)
                {
                    Array.Clear(_daten, 0, _daten.Length);
                }
            }

            // If the form was disposed or hidden during the await, nobody can collect a result, so
            // both the vault and the password are disposed.
            if (IsDisposed || !Visible)
            {
                fremd?.Dispose();
                pw.Dispose();
                return;
            }
            UseWaitCursor = false;
            _uebernehmen.Enabled = _passwort.Enabled = true;
            // On failure, the text is selected so it can be retyped at once.
            if (fehler != null)
            {
                pw.Dispose();
                _meldung.Text = fehler;
                _passwort.SelectAll();
                _passwort.Focus();
                return;
            }
            _passwort.Clear();
            // Discards any earlier result that was not collected before storing the new one.
            Verwerfen();
            _antwort = new Antwort { Tresor = fremd, Passwort = pw };
            // For a modally shown form, setting DialogResult closes it.
            DialogResult = DialogResult.OK;
        }
    }
}
