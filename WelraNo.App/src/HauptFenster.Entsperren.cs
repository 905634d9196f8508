/*
 * Unlocks the vault from the lock screen in four ways: master password (from the password box or a
 * browser request), Windows Hello, a six-digit app code, or release on the phone. Each entry point
 * first returns early if the vault is already open or another unlock is running, which it checks
 * through the shared flags _helloLaeuft, _handyLaeuft and _oeffnet. Each fast path turns its own
 * secret into a vault key and passes it through EntsperrenMitGespeichertemSchluessel or
 * EntsperrenMitSchluessel, which records the outcome in the history. Failed fast attempts are
 * counted through Schnellentsperren.Fehlversuch; once the stored state says NurHauptpasswort,
 * every fast path refuses. After each attempt the Hello, code and phone controls are recomputed
 * from the stored state, and secret byte arrays are wiped in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Sodium;
using WelraNo.Abgleich;
using WelraNo.Sicherheit;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;

namespace WelraNo.App
{
    internal sealed partial class HauptFenster : WinForms.Form
    {
        /// <summary>
        /// Handles a master-password unlock sent by the browser. A rate limiter (_browserBremse)
        /// guards it, so only wrong passwords slow later requests down. It returns a JSON reply
        /// built by BrowserAnfragen, either Ok or an error reason.
        /// </summary>
        private async Task<JObject> BrowserEntsperrenMitHauptpasswort(JObject anfrage)
        {
            GeschuetzterWert pw = GeschuetzterWert.AusText((string)anfrage["passwort"]);
            // Overwrites the password in the request object once it is wrapped, so the JObject no
            // longer carries it while the unlock runs.
            anfrage["passwort"] = string.Empty;
            using (pw)
            {
                // If the vault is already open, it replies Ok without asking the limiter or
                // counting an attempt.
                if (Offen)
                { return BrowserAnfragen.Ok(true); }

                // The limiter is asked with the browser clock. When it refuses, warten holds the
                // remaining wait and goes back to the caller with the "gebremst" error.
                if (!_browserBremse.HauptpasswortErlaubt(BrowserUhr(), out TimeSpan warten))
                {
                    Protokoll.Ereignis("Browser: entsperren (hauptpasswort) → gebremst");
                    if (!_browserGebremstErfasst)
                    {
                        _browserGebremstErfasst = true;
                        VerlaufEintragen(AnmeldeArt.Hauptpasswort, false, "gebremst");
                    }
                    return BrowserAnfragen.Fehler("gebremst", warten);
                }
                _browserGebremstErfasst = false;

                // Uses the same path as the password box, so the history entry and the fast-unlock
                // bookkeeping happen there too.
                EntsperrErgebnis ergebnis = await EntsperrenMitHauptpasswort(pw, EntsperrWeg.Hauptpasswort);
                Protokoll.Ereignis("Browser: entsperren (hauptpasswort) → " + ergebnis);
                // Only a wrong password is fed to the limiter. Busy, operator or fault results do
                // not count against the browser.
                if (ergebnis == EntsperrErgebnis.Falsch)
                {
                    _browserBremse.HauptpasswortFalsch(BrowserUhr());
                    return BrowserAnfragen.Fehler("falsch");
                }
                if (ergebnis == EntsperrErgebnis.Offen)
                {
                    _browserBremse.HauptpasswortRichtig();
                    return BrowserAnfragen.Ok(true);
                }
                // Any result that is not Beschaeftigt or Betreiber, such as Fehler, is reported as
                // "stoerung".
                string grund = ergebnis switch
                {
                    EntsperrErgebnis.Beschaeftigt => "beschaeftigt",
                    EntsperrErgebnis.Betreiber => "betreiber",
                    _ => "stoerung",
                };
                return BrowserAnfragen.Fehler(grund);
            }
        }

        private void Vordergrund() => AusInfobereichZeigen();

        /// <summary>
        /// Opens the folder "Browser-Erweiterung" next to the program files. If the folder is
        /// missing, it only puts a hint in the status line.
        /// </summary>
        private void BrowserErweiterungOrdnerOeffnen()
        {
            string ordner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Browser-Erweiterung");
            if (!Directory.Exists(ordner))
            {
                _status.Text = "Der Ordner der Browser-Erweiterung fehlt. Installiere WelraNo mit dem Setup, es legt ihn an.";
                return;
            }
            // If opening fails, OeffnenMitHinweis returns false and the status line is left
            // unchanged.
            if (!Oberflaeche.OeffnenMitHinweis(this, ordner, "Der Ordner der Browser-Erweiterung")) return;
            _status.Text = "Ordner der Browser-Erweiterung geöffnet. Wie du sie lädst, steht in der Hilfe unter „Im Browser ausfüllen“.";
        }

        /// <summary>
        /// Switches to the lock view and clears the item count and the password box. Password entry
        /// is enabled only while no vault object (_tresor) exists.
        /// </summary>
        private void ZeigeSperre()
        {
            _tresorAnsicht.Visible = false;
            _sperrAnsicht.Visible = true;
            _anzahl.Text = string.Empty;
            _passwortFeld.Clear();
            _entsperren.Enabled = _passwortFeld.Enabled = _tresor is null;
            AcceptButton = _entsperren;
            // A waiting hint from Schnellentsperren replaces the lock message only when one
            // exists. Otherwise the current message stays.
            string? hinweis = Schnellentsperren.HinweisAbholen(false);
            if (hinweis is not null)
            { _sperrMeldung.Text = hinweis; }
            HelloKnopfAnpassen();
            MenueAnpassen();
            _passwortFeld.Focus();
        }

        /// <summary>
        /// Shows the Hello button only while the vault is locked, Hello is set up, fast paths are
        /// allowed and Windows reports Hello as available. The method may run off the UI thread. In
        /// that case it re-posts itself to the UI thread, and the second run loads the state and
        /// checks availability again before touching the controls.
        /// </summary>
        private async void HelloKnopfAnpassen()
        {
            try
            {
                // Code and phone controls may only be touched on the UI thread, so that refresh
                // happens only in the run that needs no Invoke.
                if (!InvokeRequired)
                { CodeUndHandyAnpassen(); }

                bool eingerichtet;
                // The state object is disposable, so only the derived bool is kept after the using
                // block.
                using (SchnellentsperrStand stand = Schnellentsperren.Laden())
                { eingerichtet = stand.Hello is not null && !stand.NurHauptpasswort; }

                bool verfuegbar = false;
                // Availability is awaited only when Hello is set up. Otherwise the button stays
                // hidden without asking Windows.
                if (eingerichtet)
                { verfuegbar = (await Schnellentsperren.HelloVerfuegbarkeitAbwarten()).Verfuegbar; }

                // The await can finish after the window has been closed, so no control is touched
                // then.
                if (IsDisposed)
                { return; }
                if (InvokeRequired)
                {
                    // Without a window handle BeginInvoke cannot be used, so the update is
                    // skipped.
                    if (IsHandleCreated)
                    { BeginInvoke(new Action(HelloKnopfAnpassen)); }
                    return;
                }
                _helloEntsperren.Visible = verfuegbar && _tresor is null;
                // The button stays visible but disabled while a Hello prompt is open or the vault
                // is being opened.
                _helloEntsperren.Enabled = !_helloLaeuft && !_oeffnet;
            }
            catch (Exception ex)
            {
                // An exception in an async void method would escape to the synchronization
                // context. Here it is only logged.
                Protokoll.Fehler("Windows-Hello-Knopf", ex);
            }
        }

        internal bool HelloKnopfSichtbar => _helloEntsperren.Visible;

        /// <summary>
        /// Click handler for the Hello button. It turns any unexpected exception into a lock-screen
        /// message and a log entry.
        /// </summary>
        private async void MitHelloEntsperren()
        {
            try
            {
                // Without a handle, IntPtr.Zero is passed as the window for the Hello prompt.
                await EntsperrenMitHello(IsHandleCreated ? Handle : IntPtr.Zero);
            }
            catch (Exception ex)
            {
                _sperrMeldung.Text = "Windows Hello hat nicht geklappt. Gib dein Hauptpasswort ein.";
                Protokoll.Fehler("Windows Hello unerwartet", ex);
            }
        }

        /// <summary>
        /// Hello unlock: it copies the stored challenge, nonce and sealed content, and has Windows
        /// Hello sign the challenge. It derives a key from the signature and opens the sealed
        /// content to get the 32-byte vault key. That key then goes to
        /// EntsperrenMitGespeichertemSchluessel, whose result is mapped to a HelloErgebnis. The
        /// token lets a browser caller cancel, but it is checked only after signing.
        /// </summary>
        internal async Task<HelloErgebnis> EntsperrenMitHello(nint fenster, CancellationToken abbruch = default)
        {
            if (Offen)
            { return HelloErgebnis.Offen; }
            // Only one unlock may run at a time. A running Hello, phone request or vault opening,
            // an existing vault object, or a closed window all give Beschaeftigt.
            if (_helloLaeuft || _handyLaeuft || _oeffnet || _tresor is not null || IsDisposed || _aufgeraeumt)
            { return HelloErgebnis.Beschaeftigt; }

            string kennung;
            byte[] herausforderung;
            byte[] nonce;
            byte[] inhalt;
            using (SchnellentsperrStand stand = Schnellentsperren.Laden())
            {
                // After too many failed fast attempts only the master password is accepted.
                // SchnellwegGebremstErfassen is called before returning.
                if (stand.NurHauptpasswort)
                {
                    SchnellwegGebremstErfassen(AnmeldeArt.Hello);
                    _sperrMeldung.Text = NurHauptpasswortText;
                    HelloKnopfAnpassen();
                    return HelloErgebnis.NurHauptpasswort;
                }
                // If any part of the stored Hello entry is missing, Hello counts as not set up,
                // and the button refresh hides it.
                if (stand.Hello is null || string.IsNullOrEmpty(stand.Hello.Kennung) || stand.Hello.Herausforderung is null
                    || stand.Hello.Nonce is null || stand.Hello.Inhalt is null)
                {
                    HelloKnopfAnpassen();
                    return HelloErgebnis.NichtEingerichtet;
                }
                kennung = stand.Hello.Kennung;
                // Copies are taken because the state is disposed at the end of this block. The
                // finally block wipes these copies.
                herausforderung = (byte[])stand.Hello.Herausforderung.Clone();
                nonce = (byte[])stand.Hello.Nonce.Clone();
                inhalt = (byte[])stand.Hello.Inhalt.Clone();
            }

            byte[]? signatur = null;
            byte[]? helloSchluessel = null;
            byte[]? schluessel = null;
            // Set before the first await, so a second click or a browser request during the prompt
            // sees the path as busy.
            _helloLaeuft = true;
            _helloEntsperren.Enabled = false;
            _sperrMeldung.Text = string.Empty;
            try
            {
                try
                {
                    signatur = await Schnellentsperren.Hello.Signieren(kennung, herausforderung, fenster);
                }
                catch (HelloAusnahme h)
                {
                    switch (h.Status)
                    {
                        // A cancel by the user is not counted as a failed attempt, and the Hello
                        // path stays set up.
                        case HelloStatus.Abgebrochen:
                            Protokoll.Ereignis("Windows Hello: Entsperren abgebrochen");
                            if (!IsDisposed)
                            { _sperrMeldung.Text = "Windows Hello wurde abgebrochen. Gib dein Hauptpasswort ein oder versuche es noch einmal."; }
                            return HelloErgebnis.Abgebrochen;
                        // The signing key no longer exists in Windows, so the stored Hello path
                        // can never work again. It is removed and recorded as invalid.
                        case HelloStatus.NichtGefunden:
                            Protokoll.Ereignis("Windows Hello: Schlüssel fehlt in Windows, Weg ungültig");
                            Schnellentsperren.WegEntfernen(EntsperrWeg.Hello);
                            VerlaufEintragen(AnmeldeArt.Hello, false, "ungueltig");
                            if (!IsDisposed)
                            { _sperrMeldung.Text = "Der Windows-Hello-Schlüssel fehlt in Windows. Entsperre mit dem Hauptpasswort und richte Windows Hello in den Optionen neu ein."; }
                            return HelloErgebnis.Ungueltig;
                        // Any other status, including a locked PIN, keeps the path and only shows
                        // a message.
                        default:
                            Protokoll.Ereignis("Windows Hello: Signieren nicht möglich (" + h.WindowsStatus + ")");
                            if (!IsDisposed)
                            {
                                _sperrMeldung.Text = h.Status == HelloStatus.Gesperrt
                                    ? "Windows hat deine PIN nach zu vielen falschen Eingaben gesperrt. Entsperre zuerst Windows Hello in Windows."
                                    : "Windows Hello hat nicht geklappt. Gib dein Hauptpasswort ein.";
                            }
                            return HelloErgebnis.Fehler;
                    }
                }

                // Signing does not get the token, so a browser cancel is honoured only here,
                // before any key is derived.
                if (abbruch.IsCancellationRequested)
                {
                    Protokoll.Ereignis("Windows Hello: Vorgang im Browser abgebrochen, nicht entsperrt");
                    return HelloErgebnis.Abgebrochen;
                }

                // The unlock key comes from the signature, so only a signature made with the same
                // Windows key opens the sealed content.
                helloSchluessel = Schnellentsperren.HelloSchluessel(signatur);
                try
                {
                    // SecretBox.Open is authenticated encryption. A wrong key or altered content
                    // makes it throw CryptographicException, which is handled the same as a null
                    // result.
                    schluessel = SecretBox.Open(inhalt, nonce, helloSchluessel);
                }
                catch (CryptographicException)
                {
                    schluessel = null;
                }
                // A result that fails to open, or is not exactly 32 bytes long, counts as a failed
                // attempt and removes the Hello path.
                if (schluessel is null || schluessel.Length != 32)
                {
                    Schnellentsperren.Fehlversuch();
                    Schnellentsperren.WegEntfernen(EntsperrWeg.Hello);
                    VerlaufEintragen(AnmeldeArt.Hello, false, "falsch");
                    Protokoll.Ereignis("Windows Hello: Signatur öffnet den Eintrag nicht, Weg ungültig");
                    if (!IsDisposed)
                    { _sperrMeldung.Text = "Windows Hello hat den Tresor nicht geöffnet. Entsperre mit dem Hauptpasswort und richte Windows Hello in den Optionen neu ein."; }
                    return HelloErgebnis.Falsch;
                }
                // The window may have closed during the prompt. The key is then not used, and the
                // finally block wipes it.
                if (IsDisposed || _aufgeraeumt)
                { return HelloErgebnis.Beschaeftigt; }

                // The array is handed to the callee. Setting schluessel to null keeps the finally
                // block from wiping it.
                byte[] uebergeben = schluessel;
                schluessel = null;
                // Cleared before the vault is opened, so the Hello flag no longer marks this path
                // as busy from here on. The finally block clears it again on every exit.
                _helloLaeuft = false;
                switch (await EntsperrenMitGespeichertemSchluessel(uebergeben, EntsperrWeg.Hello))
                {
                    case EntsperrErgebnis.Offen: return HelloErgebnis.Offen;
                    // Falsch from a stored key means the key no longer fits the vault, so the
                    // caller gets Veraltet, not a wrong-input result.
                    case EntsperrErgebnis.Falsch: return HelloErgebnis.Veraltet;
                    case EntsperrErgebnis.Betreiber: return HelloErgebnis.Betreiber;
                    case EntsperrErgebnis.Beschaeftigt: return HelloErgebnis.Beschaeftigt;
                    default: return HelloErgebnis.Fehler;
                }
            }
            finally
            {
                // Called for all six arrays on every exit. Some of them can still be null after an
                // early return.
                Schnellentsperren.Leeren(signatur);
                Schnellentsperren.Leeren(helloSchluessel);
                Schnellentsperren.Leeren(schluessel);
                Schnellentsperren.Leeren(herausforderung);
                Schnellentsperren.Leeren(nonce);
                Schnellentsperren.Leeren(inhalt);
                _helloLaeuft = false;
                if (!IsDisposed)
                { HelloKnopfAnpassen(); }
            }
        }

        /// <summary>
        /// Builds the controls for the app code and the phone release. All of them start hidden,
        /// and CodeUndHandyAnpassen sets their visibility later.
        /// </summary>
        private void SchnellwegeBauen(WinForms.FlowLayoutPanel spalte)
        {
            WinForms.Label codeBeschriftung = Bau.Beschriftung("Code aus der App");
            codeBeschriftung.Margin = new WinForms.Padding(0, 10, 0, 0);
            // Seven characters allow a code typed with a space, such as "123 456".
            // MitCodeEntsperren removes the space before checking.
            _codeFeld.MaxLength = 7;
            _codeFeld.Margin = new WinForms.Padding(3, 0, 8, 0);
            _codeFeld.Anchor = WinForms.AnchorStyles.Left;
            // The cue banner can only be set once the text box has a window handle.
            _codeFeld.HandleCreated += (s, e) => Bau.CueBanner(_codeFeld, "6 Ziffern");
            _codeFeld.KeyDown += (s, e) =>
            {
                if (e.KeyCode != WinForms.Keys.Return)
                { return; }
                // Keeps the Enter key press from being handled by the text box itself once it has
                // started the unlock.
                e.SuppressKeyPress = true;
                MitCodeEntsperren();
            };
            _codeKnopf = Bau.Knopf("Mit Code entsperren", (s, e) => MitCodeEntsperren());
            _codeKnopf.Anchor = WinForms.AnchorStyles.Left;
            _hinweise.SetToolTip(_codeFeld, "Der sechsstellige Code, den deine Authentifizierungs-App gerade für WelraNo zeigt.\nEnter entsperrt damit.");
            _hinweise.SetToolTip(codeBeschriftung, _hinweise.GetToolTip(_codeFeld));
            _hinweise.SetToolTip(_codeKnopf, "Öffnet den Tresor mit dem Code aus der App.\nDer Code ist ein Schloss vor dem Schlüssel auf diesem PC. Nach 5 falschen Codes geht nur noch das Hauptpasswort.");

            _codeBereich = Bau.Spalte();
            _codeBereich.Padding = new WinForms.Padding(0);
            _codeBereich.Margin = new WinForms.Padding(0);
            _codeBereich.Controls.Add(codeBeschriftung);
            _codeBereich.Controls.Add(Bau.Zeile(new WinForms.Control[] { _codeFeld, _codeKnopf }));
            _codeBereich.Visible = false;
            spalte.Controls.Add(_codeBereich);

            _handyKnopf = Bau.Knopf("Am Handy freigeben", (s, e) => MitHandyEntsperren());
            _handyKnopf.Margin = new WinForms.Padding(3, 10, 0, 0);
            _handyKnopf.Visible = false;
            _hinweise.SetToolTip(_handyKnopf, "Schickt eine Anfrage an WelraNo auf deinem Handy.\nDort vergleichst du den Code und gibst den Tresor mit deinem Fingerabdruck frei.");
            spalte.Controls.Add(_handyKnopf);

            // The null-conditional call does nothing when no phone request is running.
            _handyAbbrechen = Bau.Knopf("Abbrechen", (s, e) => _handyAbbruch?.Cancel());
            _handyAbbrechen.Anchor = WinForms.AnchorStyles.Left;
            _hinweise.SetToolTip(_handyAbbrechen, "Bricht die Anfrage ab. Das zählt nicht als Fehlversuch.");
            _hinweise.SetToolTip(_handyText, "Vergleiche den Code mit dem am Handy. Nur wenn beide gleich sind, gib am Handy frei.\nDie Anfrage gilt 2 Minuten.");
            // The status text and the cancel button appear only while a phone request runs (see
            // CodeUndHandyAnpassen).
            _handyBereich = Bau.Zeile(new WinForms.Control[] { _handyText, _handyAbbrechen });
            _handyBereich.Margin = new WinForms.Padding(0, 10, 0, 0);
            _handyBereich.Visible = false;
            spalte.Controls.Add(_handyBereich);
        }

        /// <summary>
        /// Recomputes the code and phone controls from the stored fast-unlock state. It returns
        /// early before SchnellwegeBauen has created them or after the window is gone, and a
        /// failure is only logged.
        /// </summary>
        private void CodeUndHandyAnpassen()
        {
            if (_codeBereich is null || IsDisposed)
            { return; }
            try
            {
                bool gesperrt = _tresor is null;
                bool code = false;
                bool handy = false;
                using (SchnellentsperrStand stand = Schnellentsperren.Laden())
                {
                    // With NurHauptpasswort set, code and phone both stay hidden even if they are
                    // set up.
                    if (!stand.NurHauptpasswort)
                    {
                        code = stand.Code is not null;
                        handy = Schnellentsperren.Zustand(EntsperrWeg.Handy, stand, out _) == WegZustand.Eingerichtet;
                    }
                }
                // A running unlock only disables the inputs. Whether they are visible depends on
                // setup and the locked state.
                bool beschaeftigt = _helloLaeuft || _oeffnet || _handyLaeuft;
                _codeBereich.Visible = code && gesperrt;
                _codeFeld.Enabled = _codeKnopf.Enabled = !beschaeftigt;
                // While a request runs, the phone button is replaced by the status row with the
                // cancel button.
                _handyKnopf.Visible = handy && gesperrt && !_handyLaeuft;
                _handyKnopf.Enabled = !beschaeftigt;
                _handyBereich.Visible = _handyLaeuft && gesperrt;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Code- und Handy-Knopf", ex);
            }
        }

        internal bool CodeFeldSichtbar => _codeBereich.Visible;

        internal bool HandyKnopfSichtbar => _handyKnopf.Visible;

        internal string? HandyText => _handyBereich.Visible ? _handyText.Text : null;

        internal string CodeEingabe
        {
            get => _codeFeld.Text;
            set => _codeFeld.Text = value;
        }

        /// <summary>
        /// Removes spaces ("123 456" becomes "123456") and clears the box before checking, so the
        /// code does not stay on screen. Empty input only shows a prompt and counts no attempt.
        /// </summary>
        private async void MitCodeEntsperren()
        {
            string code = _codeFeld.Text.Replace(" ", string.Empty).Trim();
            _codeFeld.Clear();
            if (code.Length == 0)
            {
                _sperrMeldung.Text = "Gib den Code aus deiner Authentifizierungs-App ein.";
                _codeFeld.Focus();
                return;
            }
            try
            {
                // Focus returns to the box after a failure only if the code area is still visible.
                // The area hides once only the master password is allowed.
                if (await EntsperrenMitCode(code) != CodeErgebnis.Offen && !IsDisposed && _codeBereich.Visible)
                { _codeFeld.Focus(); }
            }
            catch (Exception ex)
            {
                _sperrMeldung.Text = "Das Entsperren mit dem Code hat nicht geklappt. Gib dein Hauptpasswort ein.";
                Protokoll.Fehler("Code unerwartet", ex);
            }
        }

        /// <summary>
        /// Checks a code from the authenticator app against the stored code entry inside
        /// Schnellentsperren.Aktualisieren. The results leave the callback through captured locals.
        /// A correct code yields a copy of the stored vault key, which then goes to
        /// EntsperrenMitGespeichertemSchluessel.
        /// </summary>
        internal async Task<CodeErgebnis> EntsperrenMitCode(string code)
        {
            if (Offen)
            { return CodeErgebnis.Offen; }
            if (_helloLaeuft || _handyLaeuft || _oeffnet || _tresor is not null || IsDisposed || _aufgeraeumt)
            { return CodeErgebnis.Beschaeftigt; }

            byte[]? schluessel = null;
            bool nurHauptpasswort = false;
            bool fehlt = false;
            CodePruefung pruefung = CodePruefung.Falsch;
            try
            {
                // The callback's bool goes back to Aktualisieren. It is true after an unreadable
                // entry was removed or a correct code was accepted, and false where the state was
                // left alone.
                Schnellentsperren.Aktualisieren(s =>
                {
                    if (s.NurHauptpasswort)
                    {
                        nurHauptpasswort = true;
                        return false;
                    }
                    if (s.Code is null)
                    {
                        fehlt = true;
                        return false;
                    }
                    // An entry that cannot be opened is wiped and removed, and the caller gets
                    // NichtEingerichtet.
                    if (!CodeSchloss.Oeffnen(s.Code))
                    {
                        fehlt = true;
                        s.Code.Leeren();
                        s.Code = null;
                        return true;
                    }
                    // Checked against the current clock. A code already used gives Wiederholt, not
                    // Richtig.
                    pruefung = CodeSchloss.Pruefen(s.Code, code, CodeSchloss.Uhr());
                    if (pruefung != CodePruefung.Richtig)
                    { return false; }
                    // The key is cloned because the stored entry belongs to the state object.
                    schluessel = (byte[])s.Code.Schluessel.Clone();
                    return true;
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                // The exception may come after the key was cloned, so any copy is wiped here.
                Schnellentsperren.Leeren(schluessel);
                Protokoll.Fehler("Code prüfen", ex);
                if (!IsDisposed)
                { _sperrMeldung.Text = "Der Code ließ sich gerade nicht prüfen. Gib dein Hauptpasswort ein oder versuche es gleich noch einmal."; }
                return CodeErgebnis.Fehler;
            }

            if (nurHauptpasswort)
            {
                SchnellwegGebremstErfassen(AnmeldeArt.Code);
                _sperrMeldung.Text = NurHauptpasswortText;
                CodeUndHandyAnpassen();
                return CodeErgebnis.NurHauptpasswort;
            }
            if (fehlt)
            {
                CodeUndHandyAnpassen();
                return CodeErgebnis.NichtEingerichtet;
            }
            // A reused code also counts as a failed attempt. When Fehlversuch reports the limit is
            // reached (the tooltip names five wrong codes), the result becomes NurHauptpasswort.
            if (pruefung != CodePruefung.Richtig)
            {
                bool gebremst = Schnellentsperren.Fehlversuch();
                VerlaufEintragen(AnmeldeArt.Code, false, "falsch");
                Protokoll.Ereignis("Code: " + (pruefung == CodePruefung.Wiederholt ? "schon benutzt" : "falsch"));
                _sperrMeldung.Text = gebremst
                    ? NurHauptpasswortText
                    : pruefung == CodePruefung.Wiederholt
                        ? "Diesen Code hast du schon benutzt. Warte auf den nächsten Code der App."
                        : "Der Code stimmt nicht. Nimm den Code, den die App gerade zeigt.";
                CodeUndHandyAnpassen();
                return gebremst ? CodeErgebnis.NurHauptpasswort : CodeErgebnis.Falsch;
            }

            // schluessel is set here, because Richtig and the clone are set together inside the
            // callback.
            switch (await EntsperrenMitGespeichertemSchluessel(schluessel!, EntsperrWeg.Code))
            {
                case EntsperrErgebnis.Offen: return CodeErgebnis.Offen;
                case EntsperrErgebnis.Falsch: return CodeErgebnis.Veraltet;
                case EntsperrErgebnis.Betreiber: return CodeErgebnis.Betreiber;
                case EntsperrErgebnis.Beschaeftigt: return CodeErgebnis.Beschaeftigt;
                default: return CodeErgebnis.Fehler;
            }
        }

        /// <summary>
        /// Click handler for the phone button. It turns any unexpected exception into a lock-screen
        /// message and a log entry.
        /// </summary>
        private async void MitHandyEntsperren()
        {
            try
            {
                await EntsperrenMitHandy();
            }
            catch (Exception ex)
            {
                _sperrMeldung.Text = "Die Freigabe per Handy hat nicht geklappt. Gib dein Hauptpasswort ein.";
                Protokoll.Fehler("Handy unerwartet", ex);
            }
        }

        /// <summary>
        /// Sends a release request to the phone through HandyFreigabe.Anfordern. Each progress
        /// update is shown in _handyText and passed on to gestellt. Both the caller's token and the
        /// cancel button end the request, because _handyAbbruch is linked to abbruch. An Offen
        /// answer carries the vault key in Z, and all other answers go to HandyOhneSchluessel.
        /// </summary>
        internal async Task<HandyErgebnis> EntsperrenMitHandy(CancellationToken abbruch = default, Action<HandyAnfrageInfo>? gestellt = null)
        {
            if (Offen)
            { return HandyErgebnis.Offen; }
            if (_helloLaeuft || _handyLaeuft || _oeffnet || _tresor is not null || IsDisposed || _aufgeraeumt)
            { return HandyErgebnis.Beschaeftigt; }

            bool nurHauptpasswort;
            using (SchnellentsperrStand stand = Schnellentsperren.Laden())
            { nurHauptpasswort = stand.NurHauptpasswort; }
            if (nurHauptpasswort)
            {
                SchnellwegGebremstErfassen(AnmeldeArt.Handy);
                _sperrMeldung.Text = NurHauptpasswortText;
                CodeUndHandyAnpassen();
                return HandyErgebnis.NurHauptpasswort;
            }

            _handyLaeuft = true;
            // Kept in a field so the cancel button and HandyFreigabeAbbrechen can cancel it.
            _handyAbbruch = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            CancellationToken token = _handyAbbruch.Token;
            _sperrMeldung.Text = string.Empty;
            _handyText.Text = "Frage beim Handy an …";
            // Hides the phone button and shows the status row while the request runs.
            CodeUndHandyAnpassen();

            HandyAntwort? antwort = null;
            byte[]? z = null;
            try
            {
                antwort = await HandyFreigabe.Anfordern(info =>
                {
                    if (!IsDisposed)
                    { _handyText.Text = info.Text; }
                    gestellt?.Invoke(info);
                }, token);

                if (antwort.Ergebnis == HandyErgebnis.Offen)
                {
                    // Takes the key out of the answer so that only this method holds it. The
                    // finally block still wipes both places.
                    z = antwort.Z;
                    antwort.Z = null;
                    if (IsDisposed || _aufgeraeumt)
                    { return HandyErgebnis.Beschaeftigt; }
                    // A cancel that arrives after the phone released but before the vault opens
                    // means the vault is not unlocked.
                    if (token.IsCancellationRequested)
                    {
                        Protokoll.Ereignis("Freigabe per Handy: abgebrochen, nicht entsperrt");
                        return HandyErgebnis.Abgebrochen;
                    }
                    byte[] uebergeben = z!;
                    z = null;
                    // Cleared before opening, so the busy guards and controls no longer count the
                    // phone request as running.
                    _handyLaeuft = false;
                    CodeUndHandyAnpassen();
                    // Calls EntsperrenMitSchluessel, not EntsperrenMitGespeichertemSchluessel. A
                    // wrong key here deletes the local phone pairing instead of marking stored
                    // fast keys as stale.
                    switch (await EntsperrenMitSchluessel(uebergeben, EntsperrWeg.Handy))
                    {
                        case EntsperrErgebnis.Offen:
                            return HandyErgebnis.Offen;
                        case EntsperrErgebnis.Falsch:
                            HandyFreigabe.LokalLoeschen();
                            Protokoll.Ereignis("Freigabe per Handy: Z öffnet den Tresor nicht, Kopplung gelöscht");
                            if (!IsDisposed)
                            { _sperrMeldung.Text = "Das Hauptpasswort auf dem Handy ist ein anderes als hier. Richte die Freigabe per Handy mit dem aktuellen Hauptpasswort neu ein."; }
                            return HandyErgebnis.AnderesPasswort;
                        case EntsperrErgebnis.Betreiber:
                            return HandyErgebnis.Betreiber;
                        case EntsperrErgebnis.Beschaeftigt:
                            return HandyErgebnis.Beschaeftigt;
                        default:
                            return HandyErgebnis.Fehler;
                    }
                }
                return HandyOhneSchluessel(antwort.Ergebnis);
            }
            finally
            {
                Schnellentsperren.Leeren(z);
                if (antwort is not null)
                { Schnellentsperren.Leeren(antwort.Z); }
                _handyLaeuft = false;
                // Disposed and cleared so the cancel button and HandyFreigabeAbbrechen do nothing
                // once the request is over.
                if (_handyAbbruch is not null)
                {
                    _handyAbbruch.Dispose();
                    _handyAbbruch = null;
                }
                if (!IsDisposed)
                { CodeUndHandyAnpassen(); }
            }
        }

        /// <summary>
        /// Cancels a running phone request. It returns early when nothing runs or the request is
        /// already cancelled, so the log line is written once.
        /// </summary>
        private void HandyFreigabeAbbrechen()
        {
            if (_handyAbbruch is null || _handyAbbruch.IsCancellationRequested)
            { return; }
            _handyAbbruch.Cancel();
            Protokoll.Ereignis("Freigabe per Handy: abgebrochen (gesperrt oder anders entsperrt)");
        }

        /// <summary>
        /// Turns a phone answer without a key into a lock-screen message and a result. Only
        /// Abgelehnt and Ungueltig count as failed attempts, and either can turn into
        /// NurHauptpasswort when the limit is reached.
        /// </summary>
        private HandyErgebnis HandyOhneSchluessel(HandyErgebnis ergebnis)
        {
            // A cancel because the vault was opened some other way gets no message.
            if (ergebnis == HandyErgebnis.Abgebrochen && Offen)
            { return ergebnis; }

            string meldung;
            switch (ergebnis)
            {
                case HandyErgebnis.Abgelehnt:
                case HandyErgebnis.Ungueltig:
                    bool gebremst = Schnellentsperren.Fehlversuch();
                    VerlaufEintragen(AnmeldeArt.Handy, false, ergebnis == HandyErgebnis.Abgelehnt ? "abgelehnt" : "ungueltig");
                    Protokoll.Ereignis("Freigabe per Handy: " + (ergebnis == HandyErgebnis.Abgelehnt ? "abgelehnt" : "Antwort ungültig"));
                    meldung = gebremst
                        ? NurHauptpasswortText
                        : ergebnis == HandyErgebnis.Abgelehnt
                            ? "Die Freigabe wurde am Handy abgelehnt. Gib dein Hauptpasswort ein oder versuche es noch einmal."
                            : "Die Antwort vom Handy gehört nicht zu dieser Anfrage. Gib dein Hauptpasswort ein oder versuche es noch einmal.";
                    if (gebremst)
                    { ergebnis = HandyErgebnis.NurHauptpasswort; }
                    break;
                case HandyErgebnis.Abgelaufen:
                    meldung = "Das Handy hat nicht rechtzeitig geantwortet. Versuche es noch einmal oder gib dein Hauptpasswort ein.";
                    break;
                case HandyErgebnis.Abgebrochen:
                    meldung = "Abgebrochen. Gib dein Hauptpasswort ein oder versuche es noch einmal.";
                    break;
                case HandyErgebnis.NichtGekoppelt:
                    meldung = "Dieser PC ist nicht mehr mit deinem Konto gekoppelt. Richte die Freigabe per Handy in den Optionen neu ein.";
                    break;
                case HandyErgebnis.KeinKonto:
                    meldung = "Dafür braucht es ein Konto (Extras → Konto und Abgleich).";
                    break;
                case HandyErgebnis.Offline:
                    meldung = "Der Server ist gerade nicht erreichbar. Gib dein Hauptpasswort ein.";
                    break;
                case HandyErgebnis.Gebremst:
                    meldung = "Zu viele Anfragen in kurzer Zeit. Warte ein paar Minuten oder gib dein Hauptpasswort ein.";
                    break;
                case HandyErgebnis.NichtAngemeldet:
                    meldung = "Dieser PC ist am Server nicht mehr angemeldet. Entsperre mit dem Hauptpasswort und melde dich unter Extras → Konto und Abgleich neu an.";
                    break;
                // For Betreiber the message stays empty. ZugangGesperrtWennNochDa is posted with
                // BeginInvoke, so it runs after this call returns; without a handle,
                // ZugangGesperrt is called directly.
                case HandyErgebnis.Betreiber:
                    VerlaufEintragen(AnmeldeArt.Handy, false, "gesperrt");
                    meldung = string.Empty;
                    if (!IsDisposed && !_aufgeraeumt)
                    {
                        if (IsHandleCreated)
                        { BeginInvoke(new Action(ZugangGesperrtWennNochDa)); }
                        else
                        { ZugangGesperrt(); }
                    }
                    break;
                default:
                    meldung = "Die Freigabe per Handy hat nicht geklappt. Gib dein Hauptpasswort ein.";
                    break;
            }
            if (!IsDisposed)
            { _sperrMeldung.Text = meldung; }
            return ergebnis;
        }

        /// <summary>
        /// Unlock button handler. It returns early when the vault exists or is being opened. The
        /// password is wrapped and the box cleared before the await.
        /// </summary>
        private async void Entsperren()
        {
            if (_tresor is not null || _oeffnet)
            { return; }
            if (_passwortFeld.TextLength == 0)
            {
                _sperrMeldung.Text = "Gib dein Hauptpasswort ein.";
                return;
            }
            try
            {
                using (GeschuetzterWert pw = GeschuetzterWert.AusText(_passwortFeld.Text))
                {
                    _passwortFeld.Clear();
                    await EntsperrenMitHauptpasswort(pw, EntsperrWeg.Hauptpasswort);
                }
            }
            catch (Exception ex)
            {
                _sperrMeldung.Text = "Das Öffnen hat nicht geklappt. Einzelheiten stehen im Protokoll.";
                Protokoll.Fehler("Entsperren unerwartet", ex);
            }
        }

        /// <summary>
        /// Derives the vault key from the master password. After a successful open it calls
        /// Schnellentsperren.HauptpasswortRichtig and clears _schnellGebremstErfasst.
        /// </summary>
        internal async Task<EntsperrErgebnis> EntsperrenMitHauptpasswort(GeschuetzterWert pw, EntsperrWeg weg)
        {
            if (pw is null)
            { throw new ArgumentNullException(nameof(pw)); }
            byte[] schluessel = ZusammengesetzterSchluessel.AusHauptpasswort(pw);
            EntsperrErgebnis ergebnis = await EntsperrenMitSchluessel(schluessel, weg);
            if (ergebnis == EntsperrErgebnis.Offen)
            {
                Schnellentsperren.HauptpasswortRichtig();
                _schnellGebremstErfasst = false;
            }
            return ergebnis;
        }

        /// <summary>
        /// Unlocks with a key stored for a fast path; the master-password path is rejected. Falsch
        /// means the stored key is stale, so SchluesselVeraltet is called and a waiting hint, or a
        /// default text, is shown.
        /// </summary>
        internal async Task<EntsperrErgebnis> EntsperrenMitGespeichertemSchluessel(byte[] schluessel, EntsperrWeg weg)
        {
            if (weg == EntsperrWeg.Hauptpasswort)
            { throw new ArgumentException("Nur für Schnellwege.", nameof(weg)); }
            EntsperrErgebnis ergebnis = await EntsperrenMitSchluessel(schluessel, weg);
            if (ergebnis == EntsperrErgebnis.Falsch)
            {
                Schnellentsperren.SchluesselVeraltet();
                string? hinweis = Schnellentsperren.HinweisAbholen(false);
                if (!IsDisposed)
                {
                    _sperrMeldung.Text = hinweis ?? "Das Hauptpasswort wurde auf einem anderen Gerät geändert. Richte das schnelle Entsperren neu ein.";
                    HelloKnopfAnpassen();
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Opens the vault with a ready key and records the result in the history for the given
        /// path.
        /// </summary>
        internal async Task<EntsperrErgebnis> EntsperrenMitSchluessel(byte[] schluessel, EntsperrWeg weg)
        {
            EntsperrErgebnis ergebnis = await EntsperrenMitSchluesselOhneVerlauf(schluessel, weg);
            VerlaufErfassen(weg, ergebnis);
            return ergebnis;
        }

        /// <summary>
        /// Records an unlock result in the history. Only Offen, Falsch and Betreiber create an
        /// entry, so Beschaeftigt and faults are not recorded. A wrong key on a fast path is
        /// recorded as "ungueltig", on the master password as "falsch".
        /// </summary>
        private void VerlaufErfassen(EntsperrWeg weg, EntsperrErgebnis ergebnis)
        {
            AnmeldeArt art = weg switch
            {
                EntsperrWeg.Code => AnmeldeArt.Code,
                EntsperrWeg.Handy => AnmeldeArt.Handy,
                EntsperrWeg.Hello => AnmeldeArt.Hello,
                _ => AnmeldeArt.Hauptpasswort,
            };
            switch (ergebnis)
            {
                case EntsperrErgebnis.Offen:
                    VerlaufEintragen(art, true, null);
                    break;
                case EntsperrErgebnis.Falsch:
                    VerlaufEintragen(art, false, weg == EntsperrWeg.Hauptpasswort ? "falsch" : "ungueltig");
                    break;
                case EntsperrErgebnis.Betreiber:
                    VerlaufEintragen(art, false, "gesperrt");
                    break;
            }
        }
    }
}
