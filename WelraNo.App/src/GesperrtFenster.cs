/*
 * A dialog for a server-blocked account that lets the user re-check the block, open the vault
 * file's folder, open help, quit, or delete the account on the server. Both server actions run
 * their slow work off the UI thread and share the `_beschaeftigt` flag, so only one of them runs
 * at a time. A lifted block and a completed deletion both end in `Fertig`, which sets
 * `Freigegeben` and closes with OK. Deletion can take two attempts: if the server answers
 * "totp_noetig", the code field appears and the next attempt sends the code.
 */
using WelraNo.Abgleich;
using WelraNo.Sicherheit;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelraNo.App
{
    /// <summary>
    /// Notausgang bei einem vom Server gesperrten Zugang: Die Tresordatei ist samt allen Einträgen noch
    /// da, nur der Server-Zugang fehlt. Das Fenster bietet an, auf Freigabe zu prüfen (erneut versuchen,
    /// dann schließt es sich mit OK), den Ordner der Tresordatei zu öffnen, die Hilfe zum Notausgang
    /// KeePassXC aufzurufen oder das Konto samt Tresorfassungen am Server zu löschen.
    /// </summary>
    internal sealed class GesperrtFenster : Dialog
    {
        /// <summary>
        /// Never null, because the constructor turns null into an empty string, so the string
        /// concatenations and `File.Exists` below can always use it.
        /// </summary>
        private readonly string _pfad;
        private readonly Label _rueckmeldung;
        private readonly Button _pruefen;
        private readonly FlowLayoutPanel _loeschBereich;
        private readonly TextBox _loeschPasswort;
        private readonly Label _loeschCodeBeschriftung;
        private readonly TextBox _loeschCode;
        private readonly Button _loeschen;
        /// <summary>
        /// Busy guard shared by `ErneutPruefen` and `KontoLoeschen`. Both methods run on the UI
        /// thread, so a second click while the first awaits sees true and returns at once.
        /// </summary>
        private bool _beschaeftigt;

        /// <summary>Rückfrage vor dem Löschen; in der App ein Dialogfeld, im Test austauschbar.</summary>
        internal Func<string, bool> LoeschenBestaetigen;
        /// <summary>
        /// Becomes true only after the server has answered "totp_noetig" and is never reset while
        /// the window is open. It decides whether the delete button passes the code field's text or
        /// null.
        /// </summary>
        private bool _loeschCodeGefragt;

        public GesperrtFenster(string tresorPfad)
        {
            // An empty path makes `File.Exists` false, so "Ordner öffnen" ends in the error
            // message instead of starting Explorer.
            _pfad = tresorPfad ?? string.Empty;
            Text = "Zugang gesperrt – WelraNo";
            Hilfeabschnitt = "gesperrt";

            var inhalt = Bau.Spalte();
            var ueberschrift = new Label
            {
                Text = "Zugang zum Server gesperrt",
                AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size * 1.4f, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 10)
            };
            var erklaerung = Bau.Text(
                "Dein Zugang zum Passwortmanager-Server ist gesperrt. Wende dich an den Betreiber.", 560);
            var tresor = Bau.Text("Deine Tresordatei bleibt erhalten: " + _pfad, 560);
            var notausgangHinweis = Bau.Text("Du kannst sie mit KeePassXC öffnen (Hilfe → Notausgang).", 560);
            _rueckmeldung = Bau.Meldung();
            _rueckmeldung.Visible = false;
            inhalt.Controls.AddRange(new Control[] { ueberschrift, erklaerung, tresor, notausgangHinweis, _rueckmeldung });
            Hinweise.SetToolTip(ueberschrift,
                "Der Betreiber des Servers hat dein Konto gesperrt oder deinen Einladungscode abgeschaltet.");
            Hinweise.SetToolTip(erklaerung,
                "Solange gesperrt ist, öffnet WelraNo deinen Tresor nicht, auch ohne Internet. Ob die Sperre aufgehoben ist, prüft „Erneut prüfen“.");
            Hinweise.SetToolTip(tresor,
                "Diese Datei verändert das Programm bei einer Sperre nie. Sie enthält alle deine Einträge.");
            Hinweise.SetToolTip(notausgangHinweis,
                "KeePassXC (Windows, macOS, Linux) oder KeePassDX (Android) öffnen die Datei mit deinem Hauptpasswort.");
            Hinweise.SetToolTip(_rueckmeldung,
                "Antwort auf die letzte Aktion in diesem Fenster.");

            // The async handler awaits `ErneutPruefen`, so the button stays disabled until the
            // check has finished.
            _pruefen = Bau.Hauptknopf("Erneut prüfen", async (_, _) => await ErneutPruefen());
            var ordner = Bau.Knopf("Ordner öffnen", (_, _) => OrdnerOeffnen());
            var hilfe = Bau.Knopf("Hilfe", (_, _) => Oberflaeche.HilfeOeffnen(this, "notausgang"));
            var beenden = Bau.Knopf("Beenden", (_, _) => Close());
            var loeschen = Bau.Knopf("Konto am Server löschen …", (_, _) => LoeschBereichUmschalten());
            Hinweise.SetToolTip(_pruefen,
                "Fragt den Server, ob der Betreiber die Sperre aufgehoben hat. Ist der Zugang wieder frei, startet das Programm normal.");
            Hinweise.SetToolTip(ordner,
                "Öffnet den Ordner mit deiner Tresordatei im Explorer, die Datei ist markiert:\n" + _pfad);
            Hinweise.SetToolTip(hilfe,
                "Öffnet die Hilfe beim Abschnitt „Notausgang KeePassXC“: So öffnest du deinen Tresor ohne dieses Programm.");
            Hinweise.SetToolTip(beenden,
                "Beendet das Programm. Deine Tresordatei bleibt unverändert.");
            Hinweise.SetToolTip(loeschen,
                "Zeigt, wie du dein Konto samt Tresorfassungen auf dem Server löschst. Das geht auch gesperrt. Deine Tresordatei auf diesem PC bleibt.");
            var reihe = Bau.Zeile(_pruefen, ordner, hilfe, beenden);
            reihe.Margin = new Padding(0, 8, 0, 0);
            inhalt.Controls.Add(reihe);
            loeschen.Margin = new Padding(0, 12, 0, 0);
            inhalt.Controls.Add(loeschen);
            _loeschBereich = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 8, 0, 0),
                Visible = false
            };
            var loeschErklaerung = Bau.Text(
                "Löscht dein Konto und alle Tresorfassungen auf dem Server. Deine Tresordatei auf diesem PC bleibt, " +
                "WelraNo arbeitet danach ohne Abgleich weiter.", 560);
            var loeschPasswortBeschriftung = Bau.Beschriftung("Hauptpasswort");
            _loeschPasswort = Bau.Geheimfeld(360);
            _loeschCodeBeschriftung = Bau.Beschriftung("Code aus der Authenticator-App");
            _loeschCode = Bau.Feld(120);
            // Both the label and the field stay hidden until the server has asked for a second
            // factor.
            _loeschCodeBeschriftung.Visible = _loeschCode.Visible = false;
            // Before the server asks for a code, null is sent even if the hidden field holds text.
            _loeschen = Bau.Knopf("Konto endgültig löschen", async (_, _) =>
                await KontoLoeschen(_loeschPasswort.Text, _loeschCodeGefragt ? _loeschCode.Text : null));
            _loeschen.Margin = new Padding(0, 8, 0, 0);
            Hinweise.SetToolTip(loeschErklaerung,
                "Der Server erlaubt das Löschen auch bei gesperrtem Zugang.");
            Hinweise.SetToolTip(_loeschPasswort,
                "Dein Hauptpasswort. Es verlässt den PC nicht; zum Server geht nur der daraus abgeleitete Anmeldeschlüssel.");
            Hinweise.SetToolTip(_loeschCode,
                "Nur nötig, wenn der zweite Faktor für dein Konto eingeschaltet ist: der 6-stellige Code aus der App.");
            Hinweise.SetToolTip(_loeschen,
                "Fragt noch einmal nach und löscht dann dein Konto samt Tresorfassungen auf dem Server. Nicht rückgängig zu machen.");
            _loeschBereich.Controls.AddRange(new Control[]
            {
                loeschErklaerung, loeschPasswortBeschriftung, _loeschPasswort, _loeschCodeBeschriftung, _loeschCode, _loeschen
            });
            inhalt.Controls.Add(_loeschBereich);

            // Enter starts the re-check and Escape closes through "Beenden", which leaves
            // `DialogResult` other than OK.
            Knopfleiste = reihe;
            AcceptButton = _pruefen;
            CancelButton = beenden;
            Controls.Add(inhalt);
        }

        /// <summary>True, wenn der Server die Freigabe bestätigt hat (nur für Test und Ablauf).</summary>
        internal bool Freigegeben { get; private set; }

        // Die Rückmeldung des letzten Klicks, leer solange keine angezeigt wird.
        internal string Rueckmeldung => _rueckmeldung.Visible ? _rueckmeldung.Text : string.Empty;

        // Test-Sichtbarriere für „Konto am Server löschen“: der Bereich ist zunächst eingeklappt, das
        // Code-Feld erscheint erst, wenn der Server einen zweiten Faktor verlangt hat.
        internal bool LoeschCodeSichtbar => _loeschBereich.Visible && _loeschCodeGefragt;

        private void LoeschBereichUmschalten()
        {
            // Each click flips the area, and focus moves to the password field only when the area
            // opens.
            _loeschBereich.Visible = !_loeschBereich.Visible;
            if (_loeschBereich.Visible) _loeschPasswort.Focus();
        }

        private void OrdnerOeffnen()
        {
            try
            {
                // A missing file becomes a `FileNotFoundException` on purpose, so it lands in the
                // same handler as an Explorer start failure and the user still sees the path.
                if (!File.Exists(_pfad)) throw new FileNotFoundException();
                OrdnerZeigen(_pfad);
            }
            catch (Exception ex) when (ex is FileNotFoundException or System.ComponentModel.Win32Exception
                or InvalidOperationException)
            {
                Protokoll.Fehler("Ordner der Tresordatei öffnen", ex);
                Melden("Der Ordner ließ sich nicht öffnen. Die Datei liegt hier: " + _pfad);
            }
        }

        /// <summary>Fragt den Server erneut nach der Sperre; bei Freigabe schließt sich das Fenster mit OK.</summary>
        internal async Task ErneutPruefen()
        {
            // The flag is set before the first await, which is what makes this guard work against
            // repeated clicks.
            if (_beschaeftigt) return;
            _beschaeftigt = true;
            _pruefen.Enabled = false;
            Melden("Frage den Server …");
            // This stays null when loading the account or the check throws, so null means "no
            // answer", as opposed to a true or false from the server.
            bool? gesperrt = null;
            try
            {
                var konto = KontoSpeicher.Laden();
                // `Task.Run` keeps the window responsive during the network call. The await then
                // resumes on the UI thread, so the controls below may be touched.
                gesperrt = await Task.Run(() => Startablauf.SperrePruefen(konto));
            }
            catch (Exception ex)
            {
                // Ein Misslingen landet im Protokoll, der Klick fragt erneut, das Fenster bleibt bedienbar.
                Protokoll.Fehler("Sperre erneut prüfen", ex);
            }
            _beschaeftigt = false;
            // The window may have been closed during the await. In that case no control is
            // touched, but the busy flag has already been reset.
            if (IsDisposed) return;
            _pruefen.Enabled = true;
            // Eine misslungene Prüfung ändert die zuvor gemerkte Sperre nicht.
            if (gesperrt.HasValue) Startablauf.SperreMerken(gesperrt.Value);
            // Three outcomes: false closes the window with OK, true reports the block is still
            // active, and null (check failed) reports the server as unreachable.
            if (gesperrt == false)
            {
                Protokoll.Ereignis("Sperre durch den Betreiber aufgehoben");
                Fertig();
            }
            else Melden(gesperrt == true
                ? "Der Zugang ist weiterhin gesperrt. Wende dich an den Betreiber."
                : "Der Server ist gerade nicht erreichbar. Versuch es später noch einmal.");
        }

        /// <summary>Konto samt Tresorfassungen am Server löschen: Rückfrage, Anmeldeschlüssel ableiten,
        /// löschen, danach die örtlichen Kontodaten entfernen. Die Tresordatei auf diesem PC bleibt.</summary>
        internal async Task KontoLoeschen(string hauptpasswort, string totp)
        {
            if (_beschaeftigt) return;
            // With an empty password, nothing is loaded and the server is not contacted.
            if (string.IsNullOrEmpty(hauptpasswort)) { Melden("Gib dein Hauptpasswort ein."); return; }
            var konto = KontoSpeicher.Laden();
            // Without a stored token the server cannot be addressed, so the method stops before
            // asking for confirmation.
            if (konto == null || string.IsNullOrEmpty(konto.Token))
            {
                Melden("Auf diesem PC ist kein Konto mehr gespeichert. Ein Konto ohne Anmeldung " +
                       "löscht der Betreiber auf Anfrage.");
                return;
            }
            var ok = LoeschenBestaetigen ?? ((t) => HauptFenster.Rueckfrage(this, t, "Konto löschen",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
            if (!ok("Dein Konto und alle Tresorfassungen auf dem Server werden endgültig gelöscht. " +
                    "Deine Tresordatei auf diesem PC bleibt, WelraNo arbeitet danach ohne Abgleich weiter. " +
                    "Das lässt sich nicht rückgängig machen.")) return;
            // Busy mode starts only after confirmation, so a "No" leaves both buttons enabled and
            // changes nothing.
            _beschaeftigt = true;
            _loeschen.Enabled = _pruefen.Enabled = false;
            Melden("Verbinde mit dem Server …");
            // This is declared outside the try so the finally block can wipe the derived key
            // whichever path the code takes.
            byte[] schluessel = null;
            bool geloescht = false;
            try
            {
                using (ServerVerbindung v = HauptFenster.Verbindung(konto.Server))
                {
                    v.Token = konto.Token;
                    // The pre-request returns the salt, iteration count and memory setting for
                    // this email, and the login key is derived locally from these values.
                    VorabAntwort vorab = await v.Vorab(konto.Email);
                    // The protected password value is disposed as soon as the derivation finishes.
                    using (GeschuetzterWert pw = GeschuetzterWert.AusText(hauptpasswort))
                        schluessel = await Task.Run(() =>
                            Anmeldeschluessel.Ableiten(pw, vorab.Salz, vorab.Iterationen, vorab.Speicher));
                    // A blank code is sent as null; otherwise it is trimmed, so " 123456 " goes
                    // out as "123456".
                    await v.KontoLoeschen(schluessel, string.IsNullOrWhiteSpace(totp) ? null : totp.Trim());
                }
                // This is reached only if deletion completed without an exception.
                geloescht = true;
            }
            catch (ServerFehler fehler) when (fehler.Code == "totp_noetig")
            {
                // The chained assignment opens the area, shows the label and field, and sets the
                // flag. The next click on the delete button therefore sends the code.
                _loeschBereich.Visible = _loeschCodeBeschriftung.Visible = _loeschCode.Visible = _loeschCodeGefragt = true;
                _loeschCode.Focus();
                Melden("Gib den Code aus deiner Authenticator-App ein und lösche noch einmal.");
            }
            catch (ServerFehler fehler)
            {
                // "anmeldung_falsch" and "offline" get fixed texts; every other code shows the
                // server's own message.
                Melden(fehler.Code == "anmeldung_falsch" ? "Das Hauptpasswort stimmt nicht." :
                    fehler.Code == "offline" ? "Der Server ist gerade nicht erreichbar. Versuch es später noch einmal." :
                    fehler.Message);
                Protokoll.Ereignis("Konto löschen (gesperrt) abgelehnt: " + fehler.Code);
            }
            catch (ArgumentException ex)
            {
                Protokoll.Fehler("Konto löschen (gesperrt)", ex);
                Melden("Die gespeicherte Serveradresse ist nicht brauchbar.");
            }
            finally
            {
                // The key bytes are zeroed on success, on every caught error, and on uncaught
                // errors alike.
                if (schluessel != null) Array.Clear(schluessel, 0, schluessel.Length);
                _beschaeftigt = false;
                // Buttons are re-enabled only while the window still exists.
                if (!IsDisposed) _loeschen.Enabled = _pruefen.Enabled = true;
            }
            // Local account data is removed only after the server has confirmed the deletion and
            // the window is still open.
            if (!geloescht || IsDisposed) return;
            KontoSpeicher.Loeschen();
            _loeschPasswort.Clear();
            _loeschCode.Clear();
            Protokoll.Ereignis("Konto am Server gelöscht (gesperrt)");
            Fertig();
        }

        // Erfolg: das Fenster schließt sich mit OK.
        private void Fertig()
        {
            // `Freigegeben` is true after either a lifted block or a deleted account, so a caller
            // cannot tell the two apart from this property alone.
            Freigegeben = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Melden(string text)
        {
            _rueckmeldung.Text = text;
            _rueckmeldung.Visible = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The password field is emptied on every way of closing, including Escape, "Beenden"
            // and `Fertig`.
            _loeschPasswort.Clear();
            base.OnFormClosing(e);
        }

        /// <summary>Öffnet den Ordner samt markierter Datei; im Test austauschbar.</summary>
        internal static Action<string> OrdnerZeigen = (pfad) => {
            // `/select` opens the folder with the file highlighted, and the quotes keep paths with
            // spaces intact. The returned process is disposed at once without waiting.
            using (Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + pfad + "\"")
            { UseShellExecute = true })) { }
        };
    }
}
