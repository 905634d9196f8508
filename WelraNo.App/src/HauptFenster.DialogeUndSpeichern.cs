/*
 * Main-window logic for the dialogs it opens, the master password change, security-report
 * reminders, TOTP copying, single leak checks, saving and shutdown. Dialogs and prompts are
 * reached through assignable static delegates, so their behavior can be swapped without touching
 * the methods that call them. Every write goes through SpeichernMitFrage or HauptpasswortSetzen
 * into ImHintergrund. ImHintergrund lets one write run at a time via _speichert, disables the view
 * and menu, and hands a wiped-afterwards copy of the key bytes to a thread-pool task. Async
 * methods capture _tresor first and compare it again after each await, so results for a vault that
 * was locked or replaced meanwhile are dropped. OnFormClosing defers a close that arrives during a
 * save, and ImHintergrund replays it once the save finishes.
 */
namespace WelraNo.App
{
    using WelraNo.Abgleich;
    using WelraNo.Kdbx;
    using WelraNo.Sicherheit;
    using WelraNo.Tresore;
    using PribeNex;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Windows.Forms;

    internal sealed partial class HauptFenster : Form
    {
        /// <summary>
        /// Replaceable message-box hook; every warning and question in this file goes through it,
        /// including the retry loop in SpeichernMitFrage.
        /// </summary>
        internal static Func<IWin32Window, string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> Rueckfrage = Meldung.Zeige;
        /// <summary>
        /// Default confirmation hook: true only when the dialog ends with OK, so closing or
        /// cancelling it counts as not confirmed.
        /// </summary>
        internal static Func<IWin32Window, GeschuetzterWert, string, bool> Bestaetigen = (besitzer, schluessel, anlass) =>
        {
            using (HauptpasswortBestaetigenDialog dialog = new HauptpasswortBestaetigenDialog(
                schluessel, anlass))
            {
                return dialog.ShowDialog(besitzer) == DialogResult.OK;
            }
        };
        /// <summary>
        /// Default print hook; the gesperrt callback is passed on to Drucken unchanged, and the
        /// print object is disposed whatever Drucken returns.
        /// </summary>
        internal static Func<IWin32Window, string[], string, Func<bool>, bool> Druck =
            (besitzer, woerter, pfad, gesperrt) =>
            {
                using (NotfallblattDruck druck = new NotfallblattDruck(woerter, pfad))
                {
                    return druck.Drucken(besitzer, gesperrt);
                }
            };
        /// <summary>
        /// Returns the entered code on OK and null on any other result, so callers must treat null
        /// as cancelled.
        /// </summary>
        internal static Func<IWin32Window, string, string, string> CodeFragen =
            (besitzer, anlass, meldung) =>
            {
                using (CodeAbfrageDialog frage = new CodeAbfrageDialog(anlass, meldung))
                {
                    return frage.ShowDialog(besitzer) == DialogResult.OK ? frage.Code : null;
                }
            };
        /// <summary>
        /// Default factory for server connections; KontoOeffnen and AnmeldeverlaufOeffnen both go
        /// through this field, so replacing it affects both.
        /// </summary>
        internal static Func<string, ServerVerbindung> Verbindung =
            adresse => new ServerVerbindung(adresse, null);
        /// <summary>
        /// Same dialog as BisherigesHauptpasswortFragen except for the false flag; null means the
        /// user cancelled.
        /// </summary>
        internal static Func<IWin32Window, ServerDatei, NeuesHauptpasswortDialog.Antwort>
            NeuesHauptpasswortFragen = (besitzer, fern) =>
        {
            using (NeuesHauptpasswortDialog dialog = new NeuesHauptpasswortDialog(fern, false))
                return dialog.ShowDialog(besitzer) == DialogResult.OK ? dialog.Uebernehmen() : null;
        };
        /// <summary>
        /// Differs from NeuesHauptpasswortFragen only by passing true to the dialog; a non-OK
        /// result gives null.
        /// </summary>
        internal static Func<IWin32Window, ServerDatei, NeuesHauptpasswortDialog.Antwort>
            BisherigesHauptpasswortFragen = (besitzer, fern) =>
        {
            using (NeuesHauptpasswortDialog dialog = new NeuesHauptpasswortDialog(fern, true))
                return dialog.ShowDialog(besitzer) == DialogResult.OK ? dialog.Uebernehmen() : null;
        };
        /// <summary>
        /// Changes the master password of the open vault and returns true only if the new password
        /// took effect and the same vault is still open. Both protected values are owned by this
        /// method and disposed on every path, including the early return when no vault is open.
        /// bisheriges marks a change started on this device; without it the change is treated as
        /// made on another device.
        /// </summary>
        internal async Task<bool> HauptpasswortSetzen(GeschuetzterWert neues,
            GeschuetzterWert bisheriges = null)
        {
            if (_tresor == null)
            {
                neues?.Dispose();
                bisheriges?.Dispose();
                return false;
            }
            // Snapshot of the vault; every later _tresor == t check drops UI updates if the vault
            // was locked or swapped during the awaits.
            Tresor t = _tresor;
            byte[] neuerSchluessel = null;
            bool neuesGilt = false;
            // Checked before the change so the status text can say whether the printed emergency
            // sheet stays valid afterwards.
            bool notfallPasste =
                TresorPruefung.Notfalldatei(_pfad, t, _schluessel) == TresorPruefung.Notfallstand.Passt;
            bool eigenerWechsel = bisheriges != null;
            string fehler;
            using (neues)
            {
                fehler = await ImHintergrund("Hauptpasswort geändert", k =>
                {
                    // UmschlagFehler carries the new key: the password already changed, but the
                    // error is rethrown so ImHintergrund still reports it. neuesGilt then
                    // separates this partial success from a plain failure.
                    try { neuerSchluessel = TresorVerwaltung.HauptpasswortAendern(_pfad, t, neues); }
                    catch (UmschlagFehler fall) { neuerSchluessel = fall.NeuerSchluessel; neuesGilt = true; throw; }
                });
                // Full success: switch to the new key and tell the user whether the emergency
                // sheet must be reprinted.
                if (fehler == null)
                {
                    if (_tresor == t)
                    {
                        SchluesselTauschen(neuerSchluessel, eigenerWechsel);
                        _status.Text = notfallPasste
                            ? "Neues Hauptpasswort gilt ab sofort. Dein Notfallblatt bleibt gültig."
                            : "Neues Hauptpasswort gilt ab sofort. Die Notfalldatei passt jetzt zu den Wörtern im "
                              + "Tresor: drucke das Notfallblatt neu (Datei → Notfallblatt drucken).";
                    }
                }
                else if (neuesGilt)
                {
                    if (_tresor == t)
                    {
                        SchluesselTauschen(neuerSchluessel, eigenerWechsel);
                        _status.Text = "Neues Hauptpasswort gilt. Die Notfalldatei fehlt noch.";
                    }
                    // The warning is skipped once the window is disposed or cleaned up, because a
                    // message box needs a live owner.
                    if (!IsDisposed && !_aufgeraeumt)
                        Rueckfrage(this, NotfalldateiNichtGeschrieben, Text,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (_tresor == t)
                {
                    Rueckfrage(this, "Das Hauptpasswort ließ sich nicht ändern. " + fehler
                        + Environment.NewLine + Environment.NewLine
                        + "Dein bisheriges Hauptpasswort gilt weiter.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                try
                {
                // The account key is switched only when the vault change took effect and an old
                // password is still available. A sync starts afterwards only if the vault is still
                // open and the account belongs to it.
                if ((fehler == null || neuesGilt) && bisheriges != null && !bisheriges.IstGeleert)
                {
                    await KontoSchluesselWechseln(bisheriges, neues, t);
                    if (NochOffen(t) && KontoFuerDiesenTresor()) AbgleichAnstossen(false);
                }
                }
                finally { bisheriges?.Dispose(); }
            }
            // The raw key array is wiped here; by this point SchluesselTauschen has already been
            // given it.
            if (neuerSchluessel != null) Array.Clear(neuerSchluessel, 0, neuerSchluessel.Length);
            // Any effective change voids quick unlock. A change from another device also gets a
            // message asking to set quick unlock up again, while an own change passes null.
            if (fehler == null || neuesGilt)
                Schnellentsperren.AllesUngueltig(eigenerWechsel ? "eigener Wechsel" : "Wechsel auf einem anderen Gerät",
                    eigenerWechsel ? null
                        : "Das Hauptpasswort wurde auf einem anderen Gerät geändert. "
                        + "Richte das schnelle Entsperren neu ein.");
            return (fehler == null || neuesGilt) && _tresor == t;
        }
        /// <summary>
        /// Replaceable decision whether closing the window hides it instead of quitting; by default
        /// this follows Autostart.An.
        /// </summary>
        internal static Func<bool> SchliessenLegtAb = () => Autostart.An;
        /// <summary>
        /// Display data for the four entry kinds shown in the list filter, each with label, icon
        /// name, tooltip, singular and menu text.
        /// </summary>
        private static readonly ArtEintrag[] Arten =
        {
            new ArtEintrag(EintragsArt.Anmeldung, "Anmeldungen", "key",
                "Nur Anmeldungen: Benutzer, Passwort und Webseite.",
                "Anmeldung", "Nur Anmeldungen"),
            new ArtEintrag(EintragsArt.Zahlungskarte, "Zahlungskarten", "payment",
                "Nur Kredit- und Bankkarten.", "Zahlungskarte", "Nur Zahlungskarten"),
            new ArtEintrag(EintragsArt.Notiz, "Sichere Notizen", "note",
                "Nur sichere Notizen. Ihr Inhalt wird nie durchsucht.",
                "sichere Notiz", "Nur sichere Notizen"),
            new ArtEintrag(EintragsArt.Identitaet, "Adressen", "contact_card",
                "Nur Adressen und Identitäten.", "Adresse", "Nur Adressen"),
        };
        internal static Func<DateTime> BrowserUhr = () => DateTime.UtcNow;
        private static readonly string[] BrowserGeheimeFelder = { "passwort", "alt", "wert", "code" };
        internal static TimeSpan HelloPruefungWarten = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Replaceable async hook; by default it delegates to Startablauf.ZugangGesperrtAsync with
        /// the label "Entsperren".
        /// </summary>
        internal static Func<Task<bool>> SperreVorDemEntsperren =
            () => Startablauf.ZugangGesperrtAsync("Entsperren");
        /// <summary>
        /// Returns Freigegeben after the dialog closes, regardless of which DialogResult it ended
        /// with.
        /// </summary>
        internal static Func<IWin32Window, string, bool> GesperrtZeigen = (besitzer, pfad) =>
        {
            using (GesperrtFenster fenster = new GesperrtFenster(pfad))
            {
                fenster.ShowDialog(besitzer);
                return fenster.Freigegeben;
            }
        };
        /// <summary>
        /// The three dialog results are copied into a new object before the dialog is disposed.
        /// Cancel, or OK without a vault, yields null.
        /// </summary>
        internal static Func<IWin32Window, string, NotfallblattAntwort> NotfallblattFragen = (besitzer, pfad) =>
        {
            using (WiederherstellungDialog dialog = new WiederherstellungDialog(pfad))
            {
                if (dialog.ShowDialog(besitzer) != DialogResult.OK || dialog.Tresor == null) return null;
                return new NotfallblattAntwort
                {
                    Tresor = dialog.Tresor,
                    Schluessel = dialog.Schluessel,
                    NotfalldateiNichtGeschrieben = dialog.NotfalldateiNichtGeschrieben
                };
            }
        };
        /// <summary>
        /// Opens the sign-in history; account data is loaded only when the stored account belongs
        /// to this vault, otherwise the dialog gets null.
        /// </summary>
        private void AnmeldeverlaufOeffnen()
        {
            if (!Offen) return;
            KontoDaten konto = KontoFuerDiesenTresor() ? KontoSpeicher.Laden() : null;
            using (AnmeldeverlaufDialog fenster = new AnmeldeverlaufDialog(
                AnmeldeverlaufSpeicher.Ablage, konto, Verbindung))
                fenster.ShowDialog(this);
        }
        /// <summary>
        /// Works on a snapshot of the key and does nothing while the vault is locked (key null). A
        /// changed account or an explicit sync request starts a sync after the dialog closes.
        /// </summary>
        private void KontoOeffnen()
        {
            GeschuetzterWert schluessel = _schluessel;
            if (schluessel == null) return;
            bool aenderung;
            using (KontoDialog dialog = new KontoDialog(_pfad, adresse => Verbindung(adresse)))
            {
                dialog.Schluessel = schluessel;
                dialog.ShowDialog(this);
                aenderung = dialog.KontoGeaendert || dialog.AbgleichGewuenscht;
            }
            if (aenderung && !IsDisposed) AbgleichAnstossen(true);
        }
        /// <summary>
        /// Settings are applied only on OK. The lock timeout and clipboard hold time are pushed
        /// into the running objects at once, while vault-level changes are saved afterwards.
        /// </summary>
        private async void EinstellungenOeffnen()
        {
            Tresor t = _tresor;
            bool geaendert;
            // The cast of null selects the constructor overload taking a browser list; the key is
            // passed only while the vault is open.
            using (EinstellungenDialog fenster = new EinstellungenDialog(Oberflaeche.Einstellungen, t,
                (IList<InstallierterBrowser>)null, Offen ? _schluessel : null))
            {
                if (fenster.ShowDialog(this) != DialogResult.OK) return;
                geaendert = fenster.TresorGeaendert;
                _sperre.SperreNach = TimeSpan.FromMinutes(Oberflaeche.Einstellungen.SperreNachMinuten);
                _zwischenablage.NeueHaltezeit =
                    Zwischenablage.HaltezeitAus(Oberflaeche.Einstellungen.ZwischenablageSekunden);
            }
            // Saves only if the dialog changed vault data and the same vault is still open after
            // the modal dialog.
            if (geaendert && t != null && _tresor == t)
            {
                await Speichern();
                if (!IsDisposed && _tresor == t) ListeFuellen();
            }
        }
        /// <summary>
        /// Opens the security report for the open vault, hides the due hint, and after closing
        /// saves if needed, refreshes the list and selects the entry the user picked.
        /// </summary>
        internal async void BerichtOeffnen()
        {
            Tresor t = _tresor;
            if (t == null) return;
            _berichtFaellig.Visible = false;
            bool geaendert;
            Eintrag ziel;
            // Save callback for the report: returns false without saving once the vault has
            // changed, and refreshes the list only if the window survived the await.
            Func<Task<bool>> speichern = async () =>
            {
                if (_tresor != t) return false;
                bool gelungen = await Speichern();
                if (!IsDisposed && _tresor == t) ListeFuellen();
                return gelungen;
            };
            using (SicherheitsberichtFenster bericht = new SicherheitsberichtFenster(t,
                Oberflaeche.Einstellungen, speichern))
            {
                bericht.Ablage = _zwischenablage;
                bericht.InPapierkorb = eintraege => InPapierkorbLegen(t, eintraege);
                bericht.NochOffen = () => !IsDisposed && _tresor == t;
                // Leak results cached by BerichtErinnern are reused only when they were gathered
                // for this same vault.
                if (_startLecksTresor == t) bericht.LecksUebernehmen(_startLecks, _startLecksStand);
                bericht.ShowDialog(this);
                ziel = bericht.Ausgewaehlt;
                geaendert = bericht.Geaendert;
            }
            // Checked twice: once after the modal dialog and once after the save await, because
            // either can outlive the vault.
            if (IsDisposed || _tresor != t) return;
            if (geaendert) await Speichern();
            if (IsDisposed || _tresor != t) return;
            ListeFuellen();
            if (ziel != null) Waehle(ziel);
        }

        /// <summary>
        /// Cancels a running startup report check and drops its cached leak results, so a later
        /// report never reuses data for the wrong vault.
        /// </summary>
        private void ErinnernAbbrechen()
        {
            if (_erinnernAbbruch != null)
            {
                _erinnernAbbruch.Cancel();
                _erinnernAbbruch = null;
            }
            _startLecksTresor = null;
            _startLecks = null;
            _startLecksStand = null;
        }

        /// <summary>
        /// Startup reminder for the security report. It does nothing if no vault is open, a check
        /// is already running or the report is not yet due. In manual mode it only shows the due
        /// hint. In automatic mode it builds the report itself, records the findings as seen and
        /// shows how many are new.
        /// </summary>
        internal async Task BerichtErinnern()
        {
            Einstellungen einstellungen = Oberflaeche.Einstellungen;
            Tresor t = _tresor;
            _berichtFaellig.Visible = false;
            if (t == null || _erinnernAbbruch != null
                || !BerichtHilfen.Faellig(einstellungen, DateTime.UtcNow)) return;
            if (!einstellungen.BerichtAutomatisch)
            {
                _berichtFaellig.Text = "Sicherheitsbericht ist fällig";
                _berichtFaellig.ToolTipText = "Du hast in den Optionen eine regelmäßige Erinnerung eingestellt. "
                    + "Klick öffnet den Bericht.";
                _berichtFaellig.Visible = true;
                return;
            }
            // The source is stored in _erinnernAbbruch so ErinnernAbbrechen can stop the network
            // check, and so a second call returns early while this one runs.
            CancellationTokenSource abbruch = new CancellationTokenSource();
            _erinnernAbbruch = abbruch;
            try
            {
                Dictionary<string, long> lecks = null;
                Dictionary<string, DateTime> stand = null;
                if (einstellungen.DatenleckPruefungErlauben)
                {
                    // Entries flagged BerichtIgnorieren are left out. stand maps each ID to its
                    // change time; for duplicate IDs the first entry wins.
                    List<Eintrag> pruefbar = t.Eintraege().Where(eintrag => !eintrag.BerichtIgnorieren).ToList();
                    stand = pruefbar.GroupBy(eintrag => eintrag.Kennung)
                        .ToDictionary(gruppe => gruppe.Key, gruppe => gruppe.First().GeaendertAm);
                    // Network, cancel and dispose failures leave lecks null, so the report is
                    // still built, just without leak findings.
                    try { lecks = await DatenleckLauf.Pruefen(pruefbar, abbruch.Token); }
                    catch (Exception fehler) when (fehler is HttpRequestException
                        || fehler is OperationCanceledException || fehler is ObjectDisposedException)
                    {
                        lecks = null;
                    }
                    // After the await the run is abandoned if it was cancelled, the window closed
                    // or the vault changed, so nothing is recorded for the wrong vault.
                    if (abbruch.IsCancellationRequested || IsDisposed || _tresor != t) return;
                }
                BerichtOptionen optionen = new BerichtOptionen { AlterGrenzeTage = einstellungen.AlterGrenzeTage,
                    AblaufVorlaufTage = einstellungen.AblaufVorlaufTage };
                List<Befund> befunde = Sicherheitsbericht.Erstellen(t, optionen, DateTime.UtcNow, lecks);
                List<Befund> neue = BerichtHilfen.Neue(befunde, einstellungen.BerichtBekannt);
                // When no fresh leak data exists, the known keys ending in "|" plus the leak
                // finding kind are passed to Gesehen. With fresh data the list is empty.
                IEnumerable<string> schonGeprueft = lecks != null ? Enumerable.Empty<string>()
                    : (einstellungen.BerichtBekannt ?? new List<string>())
                        .Where(k => k.EndsWith("|" + BefundArt.Datenleck, StringComparison.Ordinal))
                        .ToList();
                BerichtHilfen.Gesehen(einstellungen, befunde, DateTime.UtcNow, schonGeprueft);
                Oberflaeche.EinstellungenSpeichern();
                // Only a completed leak check is cached for BerichtOeffnen, together with the
                // change times it was based on.
                if (lecks != null)
                {
                    _startLecksTresor = t;
                    _startLecks = lecks;
                    _startLecksStand = stand;
                }
                if (neue.Count == 0) return;
                // Example: one new finding gives "1 neues Problem…", three give "3 neue
                // Probleme…".
                _berichtFaellig.Text = neue.Count == 1
                    ? "1 neues Problem im Sicherheitsbericht"
                    : neue.Count + " neue Probleme im Sicherheitsbericht";
                _berichtFaellig.ToolTipText = "Beim Start geprüft, wie in den Optionen eingestellt: Diese Probleme gab es "
                    + "beim letzten Bericht noch nicht. Klick öffnet den Bericht.";
                _berichtFaellig.Visible = true;
            }
            finally
            {
                // Cleared only if no newer run has replaced the field in the meantime; the source
                // is disposed in every case.
                if (_erinnernAbbruch == abbruch) _erinnernAbbruch = null;
                abbruch.Dispose();
            }
        }

        /// <summary>
        /// Exposes the report hint label so its text and visibility can be checked from outside.
        /// </summary>
        internal ToolStripStatusLabel BerichtHinweisFuerTest => _berichtFaellig;
        /// <summary>
        /// Copies the current TOTP code of the selected entry through the clearing clipboard. Steam
        /// codes and invalid TOTP data are rejected with a status message.
        /// </summary>
        private void TotpKopieren()
        {
            Eintrag eintrag = Gewaehlt;
            if (eintrag == null || !Offen) return;
            if (eintrag.TotpIstSteam)
            {
                _status.Text = "Steam-Codes werden nicht unterstützt. Der Eintrag bleibt unverändert.";
                return;
            }
            Totp code = eintrag.LiesTotp();
            if (code == null)
            {
                _status.Text = "Dieser Eintrag hat keinen gültigen TOTP-Code.";
                return;
            }
            try
            {
                // The code lives in a protected value only as long as the copy takes. A busy
                // clipboard throws ExternalException, which is logged and reported instead of
                // failing.
                using (GeschuetzterWert ziel = GeschuetzterWert.AusText(code.Code()))
                {
                    try { _zwischenablage.Kopieren(ziel); }
                    catch (ExternalException fehler)
                    {
                        _status.Text = "Die Zwischenablage ist gerade von einem anderen Programm belegt. "
                            + "Versuch es gleich noch einmal.";
                        Protokoll.Fehler("TOTP kopieren", fehler);
                        return;
                    }
                }
                _status.Text = "TOTP-Code kopiert, noch " + code.RestSekunden()
                    + " Sekunden gültig. Die Zwischenablage wird bald geleert.";
                Protokoll.Ereignis("TOTP kopiert");
            }
            finally { code.Leeren(); }
        }
        /// <summary>
        /// Shows an entry's history and saves only if a version was restored and the same vault is
        /// still open.
        /// </summary>
        private async void VerlaufOeffnen()
        {
            Tresor t = _tresor;
            Eintrag eintrag = Gewaehlt;
            if (t == null || eintrag == null) return;
            bool wiederhergestellt;
            using (VerlaufDialog fenster = new VerlaufDialog(eintrag))
            {
                fenster.ShowDialog(this);
                wiederhergestellt = fenster.Wiederhergestellt;
            }
            if (!wiederhergestellt || _tresor != t) return;
            await Speichern();
            if (!IsDisposed && _tresor == t) ListeFuellen();
        }
        /// <summary>
        /// Entry point for the menu. It catches all exceptions because an async void method has no
        /// task to carry them to a caller.
        /// </summary>
        private async void DatenleckEinmaligStart()
        {
            try { await DatenleckEinmalig(); }
            catch (Exception fehler)
            {
                Protokoll.Fehler("Datenleck-Prüfung", fehler);
                if (!IsDisposed) _status.Text = "Die Prüfung ist fehlgeschlagen. Näheres steht im Protokoll.";
            }
        }

        /// <summary>
        /// Checks the selected entry's password against Have I Been Pwned. It returns quietly when
        /// Erlaubt reports false and shows the outcome in the status bar.
        /// </summary>
        internal async Task DatenleckEinmalig()
        {
            Tresor t = _tresor;
            Eintrag eintrag = Gewaehlt;
            if (t == null || eintrag == null) return;
            if (!DatenleckLauf.Pruefbar(eintrag))
            {
                _status.Text = "Dieser Eintrag hat kein Passwort oder ist von der Prüfung ausgenommen.";
                return;
            }
            if (!DatenleckLauf.Erlaubt(this)) return;
            _status.Text = "Prüfe bei Have I Been Pwned …";
            try
            {
                Dictionary<string, long> ergebnis = await DatenleckLauf.Pruefen(new[] { eintrag }, CancellationToken.None);
                if (IsDisposed) return;
                // The result is keyed by entry ID; a missing key or a count of 0 both mean not
                // found. "N0" adds group separators, e.g. 12345 becomes "12,345" or "12.345"
                // depending on culture.
                _status.Text = ergebnis.TryGetValue(eintrag.Kennung, out long anzahl) && anzahl > 0
                    ? "Achtung: Das Passwort von „" + eintrag.Titel + "“ steht in bekannten Datenlecks ("
                      + anzahl.ToString("N0") + " Mal). Bitte ändern."
                    : "Das Passwort von „" + eintrag.Titel + "“ ist in bekannten Datenlecks nicht gefunden worden.";
            }
            catch (Exception fehler) when (fehler is HttpRequestException
                || fehler is TaskCanceledException || fehler is OperationCanceledException)
            {
                if (!IsDisposed) _status.Text = "Die Prüfung ist fehlgeschlagen: Have I Been Pwned war nicht erreichbar.";
            }
            catch (Exception fehler)
            {
                Protokoll.Fehler("Datenleck-Prüfung", fehler);
                if (!IsDisposed) _status.Text = "Die Prüfung ist fehlgeschlagen. Näheres steht im Protokoll.";
            }
        }
        // True erst bei gelungenem Speichern.
        private Task<bool> Speichern() => SpeichernMitFrage(true);
        /// <summary>
        /// Save for callers that must not block on a retry prompt: a failure returns false without
        /// asking.
        /// </summary>
        private Task<bool> SpeichernOhneRueckfrage() => SpeichernMitFrage(false);
        /// <summary>
        /// Saves the open vault and returns true only on success. With fragen set, a failed save
        /// offers Retry until it works or the user cancels.
        /// </summary>
        private async Task<bool> SpeichernMitFrage(bool fragen)
        {
            Tresor t = _tresor;
            string fehler;
            do
            {
                // Re-checked on each retry because the vault can be locked while the prompt is
                // open.
                if (t == null || _tresor != t) return false;
                // Usage data counts as saved only if it was already pending before this write, so
                // a flag set during the save survives.
                bool nutzung = _nutzungOffen;
                // Set before writing and cleared by ImHintergrund only on success, so
                // OnFormClosing warns about a failed save.
                _ungespeichert = true;
                fehler = await ImHintergrund("Tresor gespeichert", k =>
                {
                    TresorDatei.Speichern(_pfad, t, k);
                });
                if (fehler == null)
                {
                    if (nutzung) _nutzungOffen = false;
                    AenderungMerken();
                    return true;
                }
                // No prompt when the window is going away or the caller asked for none; the change
                // simply stays unsaved.
                if (IsDisposed || _aufgeraeumt || _schliessenNachSpeichern || !fragen) return false;
                // If the vault was locked meanwhile, retrying is pointless: the user is told once
                // and false is returned.
                if (_tresor != t)
                {
                    Rueckfrage(this, "Deine letzte Änderung ließ sich nicht speichern. " + fehler
                        + Environment.NewLine + Environment.NewLine
                        + "Inzwischen wurde der Tresor gesperrt, die Änderung ist damit verworfen. "
                        + "Die Tresordatei ist unverändert.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            while (Rueckfrage(this, "Deine letzte Änderung ist nicht gespeichert. " + fehler
                + Environment.NewLine + Environment.NewLine + "Die Tresordatei ist unverändert. Die Änderung steht "
                + "nur in diesem Fenster und geht beim Sperren oder Beenden verloren."
                + Environment.NewLine + Environment.NewLine + "Noch einmal versuchen?",
                Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry);
            return false;
        }
        /// <summary>
        /// Runs arbeit on the thread pool with a copy of the key bytes and returns null on success
        /// or a user-facing error text. It refuses to start while the vault is locked or another
        /// write is running.
        /// </summary>
        private async Task<string> ImHintergrund(string ereignis, Action<byte[]> arbeit)
        {
            if (_tresor == null) return "Der Tresor ist gesperrt.";
            if (_speichert) return "Es wird gerade schon gespeichert.";
            _speichert = true;
            // View and menu are disabled so no edit or second save can start while the background
            // write uses the vault.
            _tresorAnsicht.Enabled = _menue.Enabled = false;
            _status.Text = "Speichert …";
            byte[] k = _schluessel.KlarBytes();
            string fehler = null;
            try
            {
                await Task.Run(() => arbeit(k));
                _ungespeichert = false;
                _status.Text = "Gespeichert um " + DateTime.Now.ToString("HH:mm") + ".";
                Protokoll.Ereignis(ereignis);
            }
            catch (Exception ausnahme)
            {
                Protokoll.Fehler(ereignis, ausnahme);
                // KdbxFehler messages are shown as they are; any other exception becomes a generic
                // message about folder access.
                fehler = ausnahme is KdbxFehler
                    ? ausnahme.Message
                    : "Die Datei ließ sich nicht schreiben. Ist der Ordner noch erreichbar und darfst du dort schreiben?";
                _status.Text = "Nicht gespeichert. " + fehler;
            }
            finally
            {
                // The key copy is wiped and the busy flag reset even when the work threw. The
                // controls are re-enabled only if the window still exists.
                Array.Clear(k, 0, k.Length);
                _speichert = false;
                if (!IsDisposed) _tresorAnsicht.Enabled = _menue.Enabled = true;
            }
            // Replays an action deferred during the write: a close requested by OnFormClosing is
            // posted via BeginInvoke, otherwise a pending lock runs now.
            if (_schliessenNachSpeichern && !IsDisposed)
                BeginInvoke(new Action(Close));
            else if (_sperrenNachSpeichern)
            {
                _sperrenNachSpeichern = false;
                Sperren();
            }
            return fehler;
        }
        /// <summary>
        /// Decides the close in a fixed order: hide to tray if configured, defer while saving, ask
        /// about unsaved changes, and lock only after the base handlers leave the close
        /// uncancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into hiding, and not when a real quit or a deferred
            // close after saving is under way.
            if (e.CloseReason == CloseReason.UserClosing && !_wirklichBeenden && !_schliessenNachSpeichern
                && LegtAbStattZuBeenden())
            {
                e.Cancel = true;
                VerbergenInInfobereich();
                return;
            }
            // Closing during a save would drop the write, so the close is cancelled and replayed
            // by ImHintergrund afterwards.
            if (_speichert)
            {
                e.Cancel = true;
                _schliessenNachSpeichern = true;
                return;
            }
            if (_ungespeichert && _tresor != null && e.CloseReason == CloseReason.UserClosing
                && Rueckfrage(this, "Die letzte Änderung ist nicht gespeichert. Trotzdem beenden?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                // The user chose to stay; both close flags are reset so a later plain close starts
                // fresh.
                e.Cancel = true;
                _schliessenNachSpeichern = false;
                _wirklichBeenden = false;
                return;
            }
            base.OnFormClosing(e);
            // Base handlers may still cancel; the vault is locked only when the close actually
            // proceeds.
            if (!e.Cancel) Sperren();
        }
        /// <summary>
        /// Failing to read the autostart setting is logged and treated as false, so the window
        /// closes normally.
        /// </summary>
        private static bool LegtAbStattZuBeenden()
        {
            try { return SchliessenLegtAb(); }
            catch (Exception fehler) when (fehler is SecurityException || fehler is UnauthorizedAccessException
                || fehler is IOException)
            {
                Protokoll.Fehler("Autostart lesen", fehler);
                return false;
            }
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Aufraeumen();
            Protokoll.Ereignis("Programm beendet");
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Shuts down once, guarded by _aufgeraeumt. The browser channel goes first, then the vault
        /// is locked, then timers and helpers are stopped and disposed. The flag is set only after
        /// Sperren, so Sperren still runs with it false.
        /// </summary>
        private void Aufraeumen()
        {
            if (_aufgeraeumt) return;
            if (_browserKanal != null)
            {
                _browserKanal.Dispose();
                _browserKanal = null;
            }
            Sperren();
            _aufgeraeumt = true;
            if (_handyAbbruch != null) _handyAbbruch.Cancel();
            _kandidatenUhr.Stop();
            _kandidatenUhr.Dispose();
            _kandidaten.Dispose();
            _zwischenablage.Dispose();
            _sperre.Dispose();
        }
        /// <summary>
        /// Unsubscribing from the static events releases this form from them and stops handlers
        /// from running on a disposed window. Aufraeumen is a no-op if OnFormClosed already ran it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PribeNex.Farbschema.Geaendert -= FilterFarbschema;
                Lesehilfe.Geaendert -= LesehilfeGeaendert;
                Aufraeumen();
                _erfolgUhr.Dispose();
                _abgleichUhr.Dispose();
                _abgleichVerzoegerung.Dispose();
                _erfolgFigur.Dispose();
                _leerFigur.Dispose();
                _hinweise.Dispose();
                _kontext.Dispose();
                foreach (Font schrift in _schriften) schrift.Dispose();
            }
            base.Dispose(disposing);
        }

        private sealed partial class ArtEintrag
        {
            public readonly EintragsArt Art;
            public readonly string Text;
            public readonly string Symbol;
            public readonly string Hinweis;
            public readonly string Einzahl;
            public readonly string Menuetext;
        }
    }
}
