/*
 * Shows the program settings in a modal dialog, loads each stored value into its control and
 * clamps numbers to the control's range. On save it writes the values back into the shared
 * Einstellungen object. The quick-unlock section is different. Setting up or removing a way, and
 * unpairing a PC, take effect at once through Schnellentsperren and HandyFreigabe. Only the
 * per-way "offer in browser" flags wait in _imBrowser until Speichern. Speichern first applies the
 * vault's history limit, which can cancel and keep the dialog open, then applies side effects such
 * as screen protection, autostart and device options, and only then persists the settings. Two
 * async paths refresh the dialog after it opens: the Windows Hello check and the paired-PC list.
 * Each checks IsDisposed after awaiting because the dialog may already be closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using WelraNo.Abgleich;
using WelraNo.Freigabe;
using WelraNo.Sicherheit;
using PribeNex;

namespace WelraNo.App
{
    /// <summary>Die Einstellungen des Programms.</summary>
    internal sealed class EinstellungenDialog : Dialog
    {
        /// <summary>
        /// The caller's settings object, read in the constructor and changed in place by Speichern;
        /// nothing is written to it on cancel.
        /// </summary>
        private readonly Einstellungen _einstellungen;
        /// <summary>
        /// Autostart state read once at construction; it stays false when reading fails, and
        /// AutostartUebernehmen only writes when the checkbox differs from it.
        /// </summary>
        private readonly bool _autostartVorher;
        /// <summary>
        /// May be null; then the history row is not shown and TresorVerlaufUebernehmen returns true
        /// without touching anything.
        /// </summary>
        private readonly WelraNo.Tresore.Tresor _tresor;
        /// <summary>
        /// Range 1 to 120 minutes; the constructor clamps the stored value into it, so a stored 200
        /// shows and saves as 120.
        /// </summary>
        private readonly NumericUpDown _minuten = new NumericUpDown { Minimum = 1, Maximum = 120, Width = 70 };
        /// <summary>
        /// Range 10 to 60 seconds; a stored 5 is shown and saved as 10.
        /// </summary>
        private readonly NumericUpDown _ablage = new NumericUpDown { Minimum = 10, Maximum = 60, Width = 70 };
        private readonly CheckBox _passwoerterZeigen = new CheckBox
        {
            Text = "Passwörter beim Öffnen anzeigen", AutoSize = true, UseMnemonic = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        private readonly CheckBox _beimMinimieren = new CheckBox
        {
            Text = "Beim Minimieren sperren", AutoSize = true, UseMnemonic = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        private readonly CheckBox _bildschirmfotos = new CheckBox
        {
            Text = "Bildschirmfotos erlauben", AutoSize = true, UseMnemonic = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        private readonly CheckBox _autostart = new CheckBox
        {
            Text = "Mit Windows starten (im Infobereich, gesperrt)", AutoSize = true, UseMnemonic = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        private readonly CheckBox _feldsymbol = new CheckBox
        {
            Text = "Symbol in Anmeldefeldern zeigen", AutoSize = true, UseMnemonic = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        /// <summary>
        /// Days until a password counts as old, 0 to 3650, where 0 switches the report message off.
        /// </summary>
        private readonly NumericUpDown _alter = new NumericUpDown { Minimum = 0, Maximum = 3650, Width = 70 };
        /// <summary>
        /// Days of advance warning before expiry, 0 to 365, where 0 switches the warning off.
        /// </summary>
        private readonly NumericUpDown _vorlauf = new NumericUpDown { Minimum = 0, Maximum = 365, Width = 70 };
        /// <summary>
        /// Kept versions per entry, 0 to 1000; "unlimited" is not a value here but the separate
        /// checkbox, saved as -1.
        /// </summary>
        private readonly NumericUpDown _verlauf = new NumericUpDown { Minimum = 0, Maximum = 1000, Width = 70 };
        private readonly CheckBox _verlaufUnbegrenzt = new CheckBox
        {
            Text = "Unbegrenzt", AutoSize = true, UseMnemonic = false
        };
        /// <summary>
        /// Only copied into DatenleckPruefungErlauben on save; the dialog itself sends nothing.
        /// </summary>
        private readonly CheckBox _datenleck = new CheckBox
        {
            Text = "Prüfung auf Datenlecks erlauben", AutoSize = true, UseMnemonic = false,
            Margin = new Padding(0, 12, 0, 0)
        };
        /// <summary>
        /// Filled by BrowserFuellen; item 0 is always the Windows default with an empty Kennung.
        /// </summary>
        private readonly ComboBox _browser = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 280
        };
        /// <summary>
        /// Per-device options loaded when the field initializers run, before the constructor body;
        /// GeraetUebernehmen compares against and writes to this same instance.
        /// </summary>
        private readonly GeraeteEinstellungen _geraet = GeraeteEinstellungen.Laden();
        /// <summary>
        /// Pending "offer this way in the browser popup" flag per quick way, seeded from _geraet
        /// and changed by HakenGeaendert and EinrichtungEntfernen; it reaches disk only through
        /// GeraetUebernehmen on save.
        /// </summary>
        private readonly Dictionary<EntsperrWeg, bool> _imBrowser = new Dictionary<EntsperrWeg, bool>();
        /// <summary>
        /// Always checked and disabled; its tooltip can only appear through GesperrteTipps on the
        /// surrounding row.
        /// </summary>
        private readonly CheckBox _wegHauptpasswort = new CheckBox
        {
            Text = "Hauptpasswort", AutoSize = true, UseMnemonic = false, Checked = true, Enabled = false,
            Margin = new Padding(0, 6, 0, 0)
        };
        /// <summary>
        /// Checkbox per quick way, keyed by the entries of Schnellwege; EntsperrWegeAnzeigen and
        /// HakenGeaendert look them up here.
        /// </summary>
        private readonly Dictionary<EntsperrWeg, CheckBox> _wegHaken = new Dictionary<EntsperrWeg, CheckBox>();
        /// <summary>
        /// "Remove setup" link per quick way, visible only while the vault is open and the way is
        /// set up.
        /// </summary>
        private readonly Dictionary<EntsperrWeg, LinkLabel> _wegEntfernen =
            new Dictionary<EntsperrWeg, LinkLabel>();
        /// <summary>
        /// Shown while the stored state says only the master password may unlock.
        /// </summary>
        private readonly Label _nurHauptpasswort = new Label
        {
            Text = NurHauptpasswortText, AutoSize = true, MaximumSize = new Size(560, 0),
            Margin = new Padding(0, 6, 0, 0), Visible = false
        };
        /// <summary>
        /// Holds the master-password row, one row per quick way, the PC list and the lockout label,
        /// in that order.
        /// </summary>
        private readonly FlowLayoutPanel _entsperrBereich = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Name = "entsperrBereich"
        };
        /// <summary>
        /// Its item index is an index into ErinnerungMonate, so both lists must stay the same
        /// length and order.
        /// </summary>
        private readonly ComboBox _erinnerung = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 200
        };
        /// <summary>
        /// Index 1 means the report runs by itself at start; index 0 only shows a reminder.
        /// </summary>
        private readonly ComboBox _erinnerungArt = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 420
        };
        /// <summary>
        /// Placed directly under the phone row and rebuilt from scratch by each PcListeZeigen call.
        /// </summary>
        private readonly FlowLayoutPanel _pcListe = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Name = "pcListe"
        };
        /// <summary>
        /// Key of the open vault, or null; TresorOffen reads it and the setup dialog receives it.
        /// </summary>
        private readonly GeschuetzterWert _schluessel;
        /// <summary>
        /// Set while code changes a checkbox so that HakenGeaendert ignores the CheckedChanged it
        /// raises.
        /// </summary>
        private bool _hakenSetzen;
        /// <summary>
        /// Disabled control whose tooltip is currently shown by hand, or null when none is.
        /// </summary>
        private Control _tippZiel;

        /// <summary>Die Stufen der Erinnerung an den Sicherheitsbericht in Monaten; 0 heißt nie.</summary>
        internal static readonly int[] ErinnerungMonate = new int[] { 0, 1, 3, 6 };
        /// <summary>
        /// Öffnet die Einrichtung eines Schnellentsperr-Wegs. Ging sie, kam der Weg dazu;
        /// scheiterte sie, kommt er nicht dazu. Ohne Angabe öffnet sich der Dialog des Wegs;
        /// im Test ersetzt sie der Test.
        /// </summary>
        internal Func<EntsperrWeg, bool> EinrichtenZeigen;
        /// <summary>Fragt nach, ob diese Einrichtung entfernt wird.</summary>
        internal Func<string, bool> Bestaetigen;
        /// <summary>Die PCs, die dieses Konto gekoppelt hat. Im Test ersetzt sie der Test.</summary>
        internal Func<System.Threading.Tasks.Task<IReadOnlyList<FreigabePc>>> PcsLaden = HandyFreigabe.Geraete;
        /// <summary>Löscht die Kopplung eines PCs am Server. Im Test ersetzt sie der Test.</summary>
        internal Func<int, System.Threading.Tasks.Task> PcEntkoppeln = HandyFreigabe.Entkoppeln;
        /// <summary>Ist fertig, sobald die Liste gekoppelter PCs geladen ist, falls eine Anfrage lief.</summary>
        internal System.Threading.Tasks.Task PcListeGeladen { get; private set; } =
            System.Threading.Tasks.Task.FromResult(true);
        /// <summary>Ob beim Speichern die Verlaufsgrenze des Tresors geändert wurde.</summary>
        internal bool TresorGeaendert { get; private set; }

        /// <summary>
        /// Without a vault and browser list: the history row is hidden and the installed browsers
        /// are looked up.
        /// </summary>
        public EinstellungenDialog(Einstellungen einstellungen)
            : this(einstellungen, (WelraNo.Tresore.Tresor)null, null)
        {
        }

        /// <summary>
        /// Uses the given browser list instead of looking up installed browsers; no vault, so no
        /// history row.
        /// </summary>
        internal EinstellungenDialog(Einstellungen einstellungen, IList<InstallierterBrowser> browser)
            : this(einstellungen, null, browser)
        {
        }

        /// <summary>
        /// Has no key, so TresorOffen is false and the quick-way checkboxes stay disabled.
        /// </summary>
        internal EinstellungenDialog(Einstellungen einstellungen, WelraNo.Tresore.Tresor tresor, IList<InstallierterBrowser> browser)
            : this(einstellungen, tresor, browser, null)
        {
        }

        /// <summary>
        /// Main constructor; fields are filled from the settings before the layout is built, so
        /// each control already has its value when added.
        /// </summary>
        internal EinstellungenDialog(Einstellungen einstellungen, WelraNo.Tresore.Tresor tresor, IList<InstallierterBrowser> browser, GeschuetzterWert schluessel)
        {
            _einstellungen = einstellungen;
            _tresor = tresor;
            _schluessel = schluessel;
            Text = "Einstellungen";
            Hilfeabschnitt = "einstellungen";
            // Clamps to the control's range because setting NumericUpDown.Value outside
            // Minimum..Maximum throws; 0 becomes 1.
            _minuten.Value = Math.Max(_minuten.Minimum, Math.Min(_minuten.Maximum, einstellungen.SperreNachMinuten));
            _bildschirmfotos.Checked = einstellungen.BildschirmfotosErlauben;
            // Reading autostart may fail on registry or file access; the failure is logged and the
            // field keeps false.
            try { _autostartVorher = Autostart.An; }
            catch (Exception ausnahme) when (ausnahme is SecurityException ||
                ausnahme is UnauthorizedAccessException || ausnahme is IOException)
            {
                Protokoll.Fehler("Autostart lesen", ausnahme);
            }
            _autostart.Checked = _autostartVorher;
            _ablage.Value = Math.Max(_ablage.Minimum, Math.Min(_ablage.Maximum, einstellungen.ZwischenablageSekunden));
            _passwoerterZeigen.Checked = einstellungen.PasswoerterAnzeigen;
            _beimMinimieren.Checked = einstellungen.SperrenBeimMinimieren;
            _alter.Value = Math.Max(_alter.Minimum, Math.Min(_alter.Maximum, einstellungen.AlterGrenzeTage));
            _vorlauf.Value = Math.Max(_vorlauf.Minimum, Math.Min(_vorlauf.Maximum, einstellungen.AblaufVorlaufTage));
            // Without a vault, 10 is shown even though the row is hidden; a negative maximum means
            // unlimited.
            int maximum = tresor == null ? 10 : tresor.VerlaufMaximum;
            _verlaufUnbegrenzt.Checked = maximum < 0;
            // Negative limits are raised to 0 before clamping, so -1 gives a checked "unlimited"
            // box and a disabled field showing 0.
            _verlauf.Value = Math.Max(_verlauf.Minimum, Math.Min(_verlauf.Maximum, Math.Max(0, maximum)));
            _verlauf.Enabled = !_verlaufUnbegrenzt.Checked;
            // Keeps the number field disabled whenever "unlimited" is checked.
            _verlaufUnbegrenzt.CheckedChanged += delegate { _verlauf.Enabled = !_verlaufUnbegrenzt.Checked; };
            _datenleck.Checked = einstellungen.DatenleckPruefungErlauben;
            _feldsymbol.Checked = einstellungen.FeldsymbolZeigen;
            FlowLayoutPanel spalte = Bau.Spalte();
            // Fills the browser list before layout so the saved choice is already selected when
            // the control is added.
            BrowserFuellen(browser == null ? Browserwahl.Installierte() : browser, einstellungen.Browser);
            Label minuten = Bau.Beschriftung("Sperren nach so vielen Minuten ohne Eingabe");
            spalte.Controls.Add(minuten);
            spalte.Controls.Add(_minuten);
            // Explains locks that always happen; there is no control for them in this dialog.
            Label sonstiges = Bau.Text("Außerdem sperrt sich der Tresor immer beim Sperren des Bildschirms und im Standby. Die Zwischenablage wird nach der unten gewählten Zeit geleert.", 560);
            sonstiges.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(sonstiges);
            spalte.Controls.Add(_beimMinimieren);
            Label ablage = Bau.Beschriftung("Zwischenablage leeren nach so vielen Sekunden");
            ablage.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(ablage);
            spalte.Controls.Add(_ablage);
            spalte.Controls.Add(_passwoerterZeigen);
            spalte.Controls.Add(_bildschirmfotos);
            spalte.Controls.Add(_autostart);
            // Also starts the Hello check and the paired-PC load, so those async paths begin
            // during construction.
            EntsperrAbschnittBauen(spalte);
            spalte.Controls.Add(_feldsymbol);
            Label browserLabel = Bau.Beschriftung("Browser für Webseiten");
            browserLabel.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(browserLabel);
            spalte.Controls.Add(_browser);
            Label alter = Bau.Beschriftung("Passwort gilt im Sicherheitsbericht als alt nach so vielen Tagen (0 = nie)");
            alter.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(alter);
            spalte.Controls.Add(_alter);
            Label vorlauf = Bau.Beschriftung("Vor dem Ablaufdatum warnen, so viele Tage vorher (0 = nie)");
            vorlauf.Margin = new Padding(0, 12, 0, 0);
            spalte.Controls.Add(vorlauf);
            spalte.Controls.Add(_vorlauf);
            // The reminder row goes after the expiry warning and before the vault-specific history
            // row.
            ErinnerungBauen(spalte, einstellungen);
            Label verlaufLabel = Bau.Beschriftung("Ältere Fassungen je Eintrag aufheben (Verlauf)");
            Label tresorLabel = Bau.Beschriftung("Dieser Tresor");
            tresorLabel.Font = new Font(tresorLabel.Font, FontStyle.Bold);
            tresorLabel.Margin = new Padding(0, 16, 0, 0);
            verlaufLabel.Margin = new Padding(0, 4, 0, 0);
            // The vault heading and history row appear only when a vault was passed in.
            if (tresor != null)
            {
                spalte.Controls.Add(tresorLabel);
                spalte.Controls.Add(verlaufLabel);
                spalte.Controls.Add(Bau.Zeile(_verlauf, _verlaufUnbegrenzt));
            }
            spalte.Controls.Add(_datenleck);
            Label datenlecktext = Bau.Text("Beim Prüfen wird nur der Anfang (die ersten 5 Zeichen) einer "
                + "Prüfsumme des Passworts an api.pwnedpasswords.com (Have I Been Pwned) geschickt, "
                + "nie das Passwort selbst, kein Titel, kein Benutzername. "
                + "Ohne Haken geht nichts ins Netz.", 560);
            spalte.Controls.Add(datenlecktext);
            // Only the save button runs Speichern; it may leave the dialog open when the user
            // declines trimming history.
            Button sichern = Bau.Hauptknopf("Speichern", delegate { Speichern(); });
            Button abbrechen = Bau.Knopf("Abbrechen", delegate { Close(); });
            // Cancel result lets Escape and the cancel button close without saving the ordinary
            // settings.
            abbrechen.DialogResult = DialogResult.Cancel;
            AcceptButton = sichern;
            CancelButton = abbrechen;
            FlowLayoutPanel knoepfe = Bau.Zeile(sichern, abbrechen);
            knoepfe.Margin = new Padding(0, 16, 0, 0);
            Knopfleiste = knoepfe;
            spalte.Controls.Add(knoepfe);
            Controls.Add(spalte);
            // Each label copies its control's tooltip so hovering either shows the same text.
            Hinweise.SetToolTip(_minuten, "1 bis 120 Minuten. Gezählt wird jede Eingabe am Rechner, nicht nur in diesem Programm.");
            Hinweise.SetToolTip(minuten, Hinweise.GetToolTip(_minuten));
            Hinweise.SetToolTip(sonstiges, "Diese Sperren gelten immer und lassen sich nicht abschalten.");
            Hinweise.SetToolTip(_beimMinimieren, "Sperrt den Tresor, sobald du das Hauptfenster minimierst.\nDanach brauchst du das Hauptpasswort wieder.");
            Hinweise.SetToolTip(_ablage, "10 bis 60 Sekunden, Standard 20. So lange bleibt ein kopiertes Passwort in der Zwischenablage.");
            Hinweise.SetToolTip(ablage, Hinweise.GetToolTip(_ablage));
            Hinweise.SetToolTip(_passwoerterZeigen, "Mit Haken zeigen Passwortfelder ihren Text gleich beim Öffnen.\nOhne Haken bleiben sie verborgen, bis du auf das Auge klickst. Beim Sperren werden sie wieder verborgen.");
            Hinweise.SetToolTip(_bildschirmfotos, "Mit Haken gehen Bildschirmfotos, Aufnahmen und Freigaben.\nDann sehen auch andere Programme angezeigte Passwörter.\nOhne Haken erscheinen die Fenster darauf schwarz.\nDas ist sicherer.");
            Hinweise.SetToolTip(_autostart, "Startet WelraNo beim Anmelden an Windows unsichtbar im Infobereich, gesperrt.\nSo kann die Browser-Erweiterung sofort entsperren.\nSchließen legt das Fenster dann in den Infobereich.");
            Hinweise.SetToolTip(_feldsymbol, "Mit Haken zeigt die Browser-Erweiterung rechts in Benutzer- und Passwortfeldern ein kleines Symbol.\n"
                + "Ein Klick darauf listet die passenden Anmeldungen, ein Klick auf eine davon füllt aus.\n"
                + "Ohne Haken öffnest du die Liste nur über das Symbol oben rechts im Browser.");
            Hinweise.SetToolTip(_browser, "Womit „Webseite öffnen“ die Adresse eines Eintrags öffnet.\n"
                + "Windows-Standard nimmt den Browser, den Windows dafür eingestellt hat.\n"
                + "In einem Eintrag lässt sich das mit „Öffnen mit“ ändern.");
            Hinweise.SetToolTip(browserLabel, Hinweise.GetToolTip(_browser));
            Hinweise.SetToolTip(_alter, "0 bis 3650 Tage, Standard 365. Der Sicherheitsbericht meldet Passwörter, die so lange unverändert sind. 0 schaltet diese Meldung ab.");
            Hinweise.SetToolTip(alter, Hinweise.GetToolTip(_alter));
            Hinweise.SetToolTip(_vorlauf, "0 bis 365 Tage, Standard 14. So viele Tage vor dem Ablaufdatum eines Eintrags meldet der Bericht „läuft bald ab“. 0 schaltet die Vorwarnung ab.");
            Hinweise.SetToolTip(vorlauf, Hinweise.GetToolTip(_vorlauf));
            Hinweise.SetToolTip(_verlauf, "So viele ältere Fassungen behält jeder Eintrag, Standard 10. Gilt für diesen Tresor und wird in ihm gespeichert, auch für KeePassXC.");
            Hinweise.SetToolTip(verlaufLabel, Hinweise.GetToolTip(_verlauf));
            Hinweise.SetToolTip(_verlaufUnbegrenzt, "Mit Haken bleiben alle älteren Fassungen erhalten. Der Tresor wird dadurch mit der Zeit größer.");
            Hinweise.SetToolTip(_datenleck, "Mit Haken darf das Programm Passwörter auf Knopfdruck gegen Have I Been Pwned prüfen, ohne dass es jedes Mal nachfragt.\nOhne Haken fragt es vor jeder Prüfung und schickt sonst nichts. Von selbst prüft es nur, wenn unten beim Sicherheitsbericht „beim Start selbst prüfen“ gewählt ist.");
            Hinweise.SetToolTip(datenlecktext, Hinweise.GetToolTip(_datenleck));
            Hinweise.SetToolTip(sichern, "Übernimmt die Einstellungen sofort und merkt sie für deinen Windows-Benutzer.");
            Hinweise.SetToolTip(abbrechen, "Schließt das Fenster, ohne die übrigen Einstellungen zu ändern.\nEingerichtete oder entfernte Wege unter „Entsperren im Browser“ gelten schon sofort.");
        }
        /// <summary>Die Erinnerung an den Bericht. Im Test gelesen, sonst nicht.</summary>
        internal ComboBox ErinnerungFuerTest { get { return _erinnerung; } }
        /// <summary>Was die Erinnerung tut. Im Test gelesen, sonst nicht.</summary>
        internal ComboBox ErinnerungArtFuerTest { get { return _erinnerungArt; } }

        /// <summary>Wie oft und auf welche Art an den Sicherheitsbericht erinnert wird.</summary>
        private void ErinnerungBauen(FlowLayoutPanel spalte, Einstellungen einstellungen)
        {
            Label erinnerungLabel = Bau.Beschriftung("An den Sicherheitsbericht erinnern");
            erinnerungLabel.Margin = new Padding(0, 12, 0, 0);
            _erinnerung.Items.AddRange(new object[] { "nie", "jeden Monat", "alle 3 Monate", "alle 6 Monate" });
            // IndexOf returns -1 for a month value not in ErinnerungMonate, and Math.Max turns
            // that into 0, so a stored 2 shows as "never".
            _erinnerung.SelectedIndex = Math.Max(0, Array.IndexOf(ErinnerungMonate, einstellungen.BerichtIntervallMonate));
            _erinnerungArt.Items.AddRange(new object[]
            {
                "Nur unten im Fenster daran erinnern",
                "Beim Start selbst prüfen und nur neue Probleme melden"
            });
            // Only true selects the self-checking entry; any other value selects plain reminders.
            _erinnerungArt.SelectedIndex = einstellungen.BerichtAutomatisch == true ? 1 : 0;
            // The kind of reminder is hidden for "never", but its index is still saved by
            // Speichern.
            _erinnerungArt.Visible = _erinnerung.SelectedIndex > 0;
            _erinnerung.SelectedIndexChanged += delegate { _erinnerungArt.Visible = _erinnerung.SelectedIndex > 0; };
            // Last opening is shown as a local short date in the tooltip; without one the tooltip
            // says the report was never opened.
            string zuletzt = einstellungen.BerichtZuletzt.HasValue
                ? "Zuletzt geöffnet am " + einstellungen.BerichtZuletzt.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + "."
                : "Der Bericht wurde noch nie geöffnet.";
            Hinweise.SetToolTip(_erinnerung, "Wie oft das Programm dich an den Sicherheitsbericht erinnert. Gezählt wird ab dem letzten Öffnen des Berichts. " + zuletzt);
            Hinweise.SetToolTip(erinnerungLabel, Hinweise.GetToolTip(_erinnerung));
            Hinweise.SetToolTip(_erinnerungArt, "Nur erinnern: unten im Hauptfenster steht „Sicherheitsbericht ist fällig“.\n"
                + "Selbst prüfen: Das Programm rechnet den Bericht nach dem Entsperren und meldet nur Probleme, die seit dem letzten Mal neu sind. "
                + "Die Prüfung auf Datenlecks gehört nur dazu, wenn sie unten erlaubt ist.");
            spalte.Controls.Add(erinnerungLabel);
            FlowLayoutPanel erinnerungZeile = Bau.Zeile(_erinnerung, _erinnerungArt);
            spalte.Controls.Add(erinnerungZeile);
        }

        /// <summary>
        /// Die Schnellentsperr-Wege: Hello, Handy, Code. Je Weg ein Haken und bei Bedarf
        /// „Einrichtung entfernen“. Das Hauptpasswort steht fest angehakt und gesperrt davor.
        /// </summary>
        private void EntsperrAbschnittBauen(FlowLayoutPanel spalte)
        {
            // Bold heading for the quick-unlock ways; the settings here apply per PC.
            Label abschnitt = Bau.Beschriftung("Entsperren im Browser");
            abschnitt.Font = new Font(abschnitt.Font, FontStyle.Bold);
            abschnitt.Margin = new Padding(0, 16, 0, 0);
            Hinweise.SetToolTip(abschnitt, "Welche Wege das Popup der Browser-Erweiterung auf diesem PC zum Entsperren anbietet.\nGilt nur für diesen PC. Im Programmfenster geht jeder eingerichtete Weg.");
            spalte.Controls.Add(abschnitt);
            Hinweise.SetToolTip(_wegHauptpasswort, HauptpasswortTipp);
            GesperrteSchrift.Anmelden(_wegHauptpasswort);
            // Master password row has no remove link.
            _entsperrBereich.Controls.Add(Zeile(_wegHauptpasswort, null));
            foreach (EntsperrWeg weg in Schnellwege)
            {
                // Starts each pending flag at the value already stored for this device.
                _imBrowser[weg] = _geraet.ImBrowser(weg);
                CheckBox haken = new CheckBox
                {
                    Text = SchnellentsperrenEinrichtenDialog.WegName(weg),
                    AutoSize = true,
                    UseMnemonic = false,
                    Margin = new Padding(0, 6, 0, 0),
                    Name = "weg" + weg
                };
                // Both handlers below capture this copy, so each row acts on its own way.
                EntsperrWeg w = weg;
                haken.CheckedChanged += delegate { HakenGeaendert(w); };
                LinkLabel entfernen = new LinkLabel
                {
                    Text = "Einrichtung entfernen",
                    AutoSize = true,
                    Margin = new Padding(12, 7, 0, 0),
                    Visible = false,
                    Name = "entfernen" + weg
                };
                entfernen.LinkClicked += delegate { EinrichtungEntfernen(w); };
                GesperrteSchrift.Anmelden(haken);
                Hinweise.SetToolTip(entfernen, "Löscht „" + haken.Text + "“ auf diesem PC.\nNeu einrichten geht jederzeit mit dem Hauptpasswort.");
                _wegHaken[weg] = haken;
                _wegEntfernen[weg] = entfernen;
                _entsperrBereich.Controls.Add(Zeile(haken, entfernen));
                // The PC list is inserted right after the phone row so it appears beneath it.
                if (weg == EntsperrWeg.Handy)
                {
                    // Unter dem Haken, zu dem sie gehört.
                    _entsperrBereich.Controls.Add(_pcListe);
                }
            }
            Hinweise.SetToolTip(_nurHauptpasswort, "Gezählt werden falsche Codes, abgelehnte Freigaben und gescheiterte Windows-Hello-Versuche auf diesem PC.\nEntsperre einmal mit dem Hauptpasswort, dann gehen die anderen Wege wieder.");
            _entsperrBereich.Controls.Add(_nurHauptpasswort);
            // The whole area also gets pointer handlers so tooltips of disabled children placed
            // directly in it can show.
            GesperrteTipps(_entsperrBereich);
            spalte.Controls.Add(_entsperrBereich);
            // The Hello check starts before the first display; if it has not finished, the rows
            // are drawn again once it has.
            var helloVerfuegbarkeit = Schnellentsperren.HelloPruefen();
            EntsperrWegeAnzeigen();
            if (!helloVerfuegbarkeit.IsCompleted) NachHelloPruefung(helloVerfuegbarkeit);
            // The list loads asynchronously and reports through PcListeGeladen.
            PcListeLaden();
        }

        /// <summary>Lädt die Liste gekoppelter PCs, falls der Tresor offen ist und ein Konto besteht.</summary>
        private void PcListeLaden()
        {
            // Replaced on every reload, so waiting on it always waits for the most recent request.
            PcListeGeladen = PcListeLadenIntern();
        }

        private async System.Threading.Tasks.Task PcListeLadenIntern()
        {
            // With no open vault or no account, both arguments are null, which clears the list and
            // removes its indent.
            if (!TresorOffen || !Schnellentsperren.KontoVorhanden())
            {
                PcListeZeigen(null, null);
                return;
            }
            // Placeholder text shown while the request runs.
            PcListeZeigen(null, "Gekoppelte PCs werden geladen …");
            IReadOnlyList<FreigabePc> liste;
            try
            {
                liste = await PcsLaden();
            }
            catch (ServerFehler ausnahme)
            {
                // Logs only the server error code, not the exception.
                Protokoll.Ereignis("Gekoppelte PCs laden: " + ausnahme.Code);
                // The dialog may have closed during the await, so controls are touched only if it
                // still exists.
                if (!IsDisposed) PcListeZeigen(null,
                    ausnahme.Code == "offline"
                        ? "Die gekoppelten PCs lassen sich gerade nicht laden, der Server ist nicht erreichbar."
                        : "Die gekoppelten PCs lassen sich gerade nicht laden.");
                return;
            }
            catch (InvalidOperationException)
            {
                // No account: the list is cleared without a message.
                if (!IsDisposed) PcListeZeigen(null, null);
                return;
            }
            if (IsDisposed) return;
            // An empty result shows the heading and a note that no PC is paired yet.
            PcListeZeigen(liste, liste.Count == 0 ? "Mit deinem Konto ist noch kein PC gekoppelt." : null);
        }

        private void PcListeZeigen(IReadOnlyList<FreigabePc> liste, string text)
        {
            _pcListe.SuspendLayout();
            // Copies the children first because removing from the collection while enumerating it
            // would fail; each removed control is disposed.
            foreach (Control alt in new List<Control>(_pcListe.Controls.Cast<Control>()))
            {
                _pcListe.Controls.Remove(alt);
                alt.Dispose();
            }
            // Nothing is shown at all only when there is neither a list nor a text.
            bool leer = liste == null && text == null;
            // Indents the list under the phone checkbox by 20 units, scaled through
            // LesehilfeFenster.Mass.
            _pcListe.Margin = leer ? new Padding(0) : new Padding(LesehilfeFenster.Mass(this, 20), LesehilfeFenster.Mass(this, 2), 0, 0);
            if (!leer)
            {
                Label ueberschrift = new Label
                {
                    Text = "Gekoppelte PCs deines Kontos",
                    AutoSize = true,
                    UseMnemonic = false,
                    Margin = new Padding(0, LesehilfeFenster.Mass(this, 4), 0, 0)
                };
                Hinweise.SetToolTip(ueberschrift, "Diese PCs kann dein Handy freigeben.\nEntkoppeln löscht die Kopplung am Server; der PC richtet sie bei Bedarf in seinen Optionen neu ein.");
                _pcListe.Controls.Add(ueberschrift);
            }
            if (text != null)
            {
                Label anzeige = new Label
                {
                    Text = text,
                    AutoSize = true,
                    UseMnemonic = false,
                    MaximumSize = new Size(LesehilfeFenster.Mass(this, 520), 0),
                    Margin = new Padding(0, LesehilfeFenster.Mass(this, 4), 0, 0)
                };
                Hinweise.SetToolTip(anzeige, "Stand der Liste gekoppelter PCs.");
                _pcListe.Controls.Add(anzeige);
            }
            if (liste != null)
            {
                // Identifier of this PC, used to mark its own entry with "(dieser PC)".
                int eigene = HandyFreigabe.EigeneKennung();
                foreach (FreigabePc pc in liste)
                {
                    // Copy captured by the unpair handler so it refers to this row's PC.
                    FreigabePc dieser = pc;
                    Label name = new Label
                    {
                        Text = pc.Name + (pc.Id == eigene ? " (dieser PC)" : string.Empty),
                        AutoSize = true,
                        UseMnemonic = false,
                        Margin = new Padding(0, LesehilfeFenster.Mass(this, 4), LesehilfeFenster.Mass(this, 8), 0)
                    };
                    // DateTime.MinValue stands for an unknown pairing time and is shown as
                    // "unknown".
                    string gekoppelt = pc.ErstelltAmUtc == DateTime.MinValue
                        ? "unbekannt"
                        : pc.ErstelltAmUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                    string zuletzt = pc.ZuletztAmUtc.HasValue
                        ? "zuletzt freigegeben am " + pc.ZuletztAmUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                        : "noch nie freigegeben";
                    // Tooltip shows pairing time and last release as local general dates, with the
                    // PC name passed to Tooltipstil.Formatieren.
                    Hinweise.SetToolTip(name, Tooltipstil.Formatieren("Gekoppelt am " + gekoppelt + ", " + zuletzt + "." + (pc.Id == eigene ? "\nDas ist dieser PC." : string.Empty), pc.Name));
                    LinkLabel entkoppeln = new LinkLabel
                    {
                        Text = "Entkoppeln",
                        AutoSize = true,
                        Margin = new Padding(0, LesehilfeFenster.Mass(this, 4), 0, 0),
                        Name = "entkoppeln" + pc.Id
                    };
                    entkoppeln.LinkClicked += delegate { PcEntkoppelnFragen(dieser); };
                    Hinweise.SetToolTip(entkoppeln, "Löscht die Kopplung von „" + pc.Name + "“ am Server.\nDanach kann das Handy diesen PC nicht mehr freigeben. Das Hauptpasswort geht dort weiter.");
                    _pcListe.Controls.Add(Bau.Zeile(name, entkoppeln));
                }
            }
            // Layout runs once after the whole batch of changes.
            _pcListe.ResumeLayout(true);
        }

        /// <summary>
        /// Asks, unpairs at the server and then reloads; async void because it runs from a link
        /// click, so errors are handled here.
        /// </summary>
        private async void PcEntkoppelnFragen(FreigabePc pc)
        {
            // Datenverlust, also mit Worten sagen, was passiert und was noch geht.
            Func<string, bool> bestaetigen = Bestaetigen ??
                (t => Meldung.Zeige(this, t, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            if (!bestaetigen(EntkoppelnFrage(pc.Name)))
                return;
            try
            {
                await PcEntkoppeln(pc.Id);
            }
            catch (Exception ausnahme) when (ausnahme is ServerFehler || ausnahme is InvalidOperationException)
            {
                Protokoll.Ereignis("Gekoppelten PC entkoppeln: " +
                    (ausnahme is ServerFehler ? ((ServerFehler)ausnahme).Code : "kein Konto"));
                // The dialog may be gone after the await, so no message is shown then.
                if (IsDisposed) return;
                Meldung.Zeige(this, "„" + pc.Name + "“ ließ sich gerade nicht entkoppeln. Prüfe die Verbindung und versuche es noch einmal.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (IsDisposed) return;
            // Redraws the quick-way rows and reloads the list after a successful unpair.
            EntsperrWegeAnzeigen();
            PcListeLaden();
        }

        /// <summary>
        /// Question text for unpairing, used by the confirmation in PcEntkoppelnFragen.
        /// </summary>
        internal static string EntkoppelnFrage(string name)
        {
            return "„" + name + "“ wird entkoppelt. Das Handy kann diesen PC danach nicht mehr freigeben. "
                + "Neu koppeln geht jederzeit in den Optionen dieses PCs mit dem Hauptpasswort.";
        }

        /// <summary>
        /// After removing the phone way, waits for HandyFreigabe to finish removing before
        /// reloading; a failure is only logged and the list still reloads.
        /// </summary>
        private async void PcListeNachEntfernen()
        {
            try { await HandyFreigabe.EntfernenAbwarten(); }
            catch (Exception ausnahme) { Protokoll.Fehler("Entkoppeln abwarten", ausnahme); }
            if (!IsDisposed) PcListeLaden();
        }

        /// <summary>
        /// Redraws the rows once the Hello check ends; if the continuation is not on the UI thread,
        /// the redraw is sent there with BeginInvoke.
        /// </summary>
        private async void NachHelloPruefung(System.Threading.Tasks.Task<HelloVerfuegbarkeit> pruefung)
        {
            await pruefung;
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    // The dialog may close between queuing and running, hence the second
                    // IsDisposed check inside.
                    BeginInvoke(new Action(delegate
                    {
                        if (!IsDisposed)
                        {
                            EntsperrWegeAnzeigen();
                        }
                    }));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            EntsperrWegeAnzeigen();
        }

        /// <summary>Eine Reihe im Entsperr-Bereich, die die Tipps ihrer gesperrten Schalter zeigt.</summary>
        private FlowLayoutPanel Zeile(CheckBox haken, LinkLabel link)
        {
            // Without a link the row holds only the checkbox.
            FlowLayoutPanel zeile = link == null
                ? Bau.Zeile(haken)
                : Bau.Zeile(haken, link);
            GesperrteTipps(zeile);
            return zeile;
        }

        /// <summary>
        /// Zeigt die Tipps gesperrter Kinder über die Mausereignisse des Elternteils, denn ein
        /// gesperrter Schalter zeigt seinen Tipp nicht selbst.
        /// </summary>
        private void GesperrteTipps(Control eltern)
        {
            // Handlers on the parent see the pointer position relative to the parent, which
            // GetChildAtPoint needs.
            eltern.MouseMove += delegate (object s, MouseEventArgs e) { GesperrtenTippZeigen(eltern, e.Location); };
            eltern.MouseLeave += delegate { GesperrtenTippVerbergen(eltern); };
        }

        /// <summary>
        /// Zeigt den Tipp des Kindes unter dem Zeiger, solange es gesperrt ist und einen
        /// hat.
        /// </summary>
        internal void GesperrtenTippZeigen(Control eltern, Point punkt)
        {
            // Invisible children are skipped, so a hidden remove link never claims the pointer.
            Control unter = eltern.GetChildAtPoint(punkt, GetChildAtPointSkip.Invisible);
            if (unter != null && !unter.Enabled && !string.IsNullOrEmpty(Hinweise.GetToolTip(unter)))
            {
                // Staying on the same child does not show the tooltip again on every mouse move.
                if (ReferenceEquals(_tippZiel, unter)) return;
                _tippZiel = unter;
                // The tooltip is placed 12 right and 18 below the pointer, for the usual
                // AutoPopDelay.
                Hinweise.Show(Hinweise.GetToolTip(unter), eltern, punkt.X + 12, punkt.Y + 18, Hinweise.AutoPopDelay);
                return;
            }
            // Over an enabled child, a child without tooltip or empty space, any hand-shown
            // tooltip is hidden.
            GesperrtenTippVerbergen(eltern);
        }

        private void GesperrtenTippVerbergen(Control eltern)
        {
            // Hides only what this code showed, so ordinary tooltips of enabled controls are left
            // alone.
            if (_tippZiel == null) return;
            _tippZiel = null;
            Hinweise.Hide(eltern);
        }

        /// <summary>Der Schalter, dessen Tipp gerade am Zeiger steht. Liest der Test.</summary>
        internal Control GesperrterTipp { get { return _tippZiel; } }
        /// <summary>Ob der Schlüssel zum Tresor vorliegt und noch nicht geleert ist.</summary>
        private bool TresorOffen
        {
            // A present but emptied key counts as closed.
            get { return _schluessel != null && !_schluessel.IstGeleert; }
        }

        /// <summary>Setzt Haken, Tipps und Entfernen-Links nach dem gespeicherten Einrichtungsstand.</summary>
        private void EntsperrWegeAnzeigen()
        {
            // Read once so every row in this pass uses the same answer.
            bool offen = TresorOffen;
            // The loaded state is disposed when the redraw ends.
            using (SchnellentsperrStand stand = Schnellentsperren.Laden())
            {
                _nurHauptpasswort.Visible = stand.NurHauptpasswort;
                foreach (EntsperrWeg weg in Schnellwege)
                {
                    string grund;
                    // Gets the way's state and, for a blocked way, the reason used as its tooltip.
                    WegZustand zustand = Schnellentsperren.Zustand(weg, stand, out grund);
                    CheckBox haken = _wegHaken[weg];
                    // Guard around the programmatic change so HakenGeaendert does not start a
                    // setup.
                    _hakenSetzen = true;
                    // Checked only when the way is set up and also flagged for the browser; a way
                    // that is set up but not flagged shows unchecked.
                    haken.Checked = zustand == WegZustand.Eingerichtet && _imBrowser[weg];
                    _hakenSetzen = false;
                    string tipp;
                    // Order matters: a blocked way shows its reason even with an open vault, and a
                    // closed vault comes next.
                    if (zustand == WegZustand.Gesperrt)
                    {
                        haken.Enabled = false;
                        tipp = grund;
                    }
                    else if (!offen)
                    {
                        haken.Enabled = false;
                        tipp = GesperrtTipp;
                    }
                    else
                    {
                        haken.Enabled = true;
                        tipp = zustand == WegZustand.Eingerichtet
                            ? "Eingerichtet. Mit Haken bietet das Popup im Browser diesen Weg an, ohne Haken nur das Programmfenster."
                            : "Noch nicht eingerichtet. Der Haken richtet den Weg auf diesem PC mit deinem Hauptpasswort ein.";
                    }
                    Hinweise.SetToolTip(haken, Tooltipstil.Formatieren(tipp, haken.Text));
                    // Removal needs an open vault and an existing setup.
                    _wegEntfernen[weg].Visible = offen && zustand == WegZustand.Eingerichtet;
                }
            }
        }

        /// <summary>
        /// Richtet einen Weg ein, wenn es noch keine Einrichtung gibt, oder merkt sich nur,
        /// dass er im Popup steht. Geht die Einrichtung nicht, steht der Haken wieder draußen.
        /// </summary>
        private void HakenGeaendert(EntsperrWeg weg)
        {
            // Ignores changes made by EntsperrWegeAnzeigen or by the revert below.
            if (_hakenSetzen) return;
            CheckBox haken = _wegHaken[weg];
            // Unchecking only clears the browser flag; the setup itself stays until "Einrichtung
            // entfernen".
            if (!haken.Checked)
            {
                _imBrowser[weg] = false;
                return;
            }
            string grund;
            WegZustand zustand = Schnellentsperren.Zustand(weg, out grund);
            // Setup runs only for a way not set up while the vault is open; a way already set up
            // just gets its flag.
            if (zustand == WegZustand.NichtEingerichtet && TresorOffen)
            {
                // EinrichtenZeigen replaces the setup dialog when set; false means nothing was set
                // up.
                if (!(EinrichtenZeigen ?? EinrichtenMitDialog)(weg))
                {
                    // Reverts the checkbox under the guard so the revert does not loop back here.
                    _hakenSetzen = true;
                    haken.Checked = false;
                    _hakenSetzen = false;
                    return;
                }
                // State is read again because the setup changed it.
                zustand = Schnellentsperren.Zustand(weg, out grund);
                if (weg == EntsperrWeg.Handy)
                {
                    // Die neue Kopplung steht in der Liste.
                    PcListeLaden();
                }
            }
            // The flag becomes true only for a way now set up; for a blocked way it is false and
            // the redraw unchecks the box again.
            _imBrowser[weg] = zustand == WegZustand.Eingerichtet;
            EntsperrWegeAnzeigen();
        }

        /// <summary>Öffnet den Einrichtungsdialog des jeweiligen Wegs.</summary>
        private bool EinrichtenMitDialog(EntsperrWeg weg)
        {
            // The modal dialog receives the vault key and counts as successful only with OK.
            using (SchnellentsperrenEinrichtenDialog dialog = new SchnellentsperrenEinrichtenDialog(_schluessel, weg))
                return dialog.ShowDialog(this) == DialogResult.OK;
        }

        /// <summary>
        /// Removal takes effect at once, not on save, as the cancel tooltip says.
        /// </summary>
        private void EinrichtungEntfernen(EntsperrWeg weg)
        {
            Func<string, bool> bestaetigen = Bestaetigen ??
                (t => Meldung.Zeige(this, t, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            if (!bestaetigen(EntfernenFrage))
            {
                return;
            }
            // Removes the way, clears its pending flag and redraws, so the row shows as not set
            // up.
            Schnellentsperren.WegEntfernen(weg);
            _imBrowser[weg] = false;
            EntsperrWegeAnzeigen();
            if (weg == EntsperrWeg.Handy)
            {
                // Only the phone way has a PC list to reload after removal.
                PcListeNachEntfernen();
            }
        }

        internal const string HauptpasswortTipp = "Geht immer. Das Hauptpasswort lässt sich nicht abwählen.";
        internal const string GesperrtTipp = "Entsperre den Tresor, um das zu ändern.";
        internal const string NurHauptpasswortText = "Nach 5 Fehlversuchen geht bis zur nächsten Eingabe des Hauptpassworts nur das Hauptpasswort.";
        internal const string EntfernenFrage = "Der Weg wird auf diesem PC gelöscht. Neu einrichten geht jederzeit mit dem Hauptpasswort.";

        /// <summary>
        /// Speichert, für welche Wege das Popup im Browser entsperren darf, falls sich daran
        /// etwas geändert hat.
        /// </summary>
        private void GeraetUebernehmen()
        {
            // Compares every pending flag with the stored one and writes only the ones that
            // differ.
            bool geaendert = false;
            foreach (EntsperrWeg weg in Schnellwege)
            {
                if (_geraet.ImBrowser(weg) != _imBrowser[weg])
                {
                    _geraet.ImBrowserSetzen(weg, _imBrowser[weg]);
                    geaendert = true;
                }
            }
            // With no difference the file is not written at all.
            if (!geaendert)
            {
                return;
            }
            // A write failure is logged and reported, but the other settings stay applied.
            try { _geraet.Speichern(); }
            catch (Exception ausnahme) when (ausnahme is IOException || ausnahme is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Geräte-Optionen speichern", ausnahme);
                Meldung.Zeige(this, "„Entsperren im Browser“ ließ sich nicht speichern. Die übrigen Einstellungen sind übernommen.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BrowserFuellen(IList<InstallierterBrowser> liste, string gemerkt)
        {
            // Windows default comes first with an empty Kennung.
            _browser.Items.Add(new BrowserAuswahl { Kennung = string.Empty, Name = "Windows-Standard" });
            foreach (InstallierterBrowser b in liste)
            {
                _browser.Items.Add(new BrowserAuswahl { Kennung = b.Kennung, Name = b.Name });
            }
            // Selects the default first so a missing or unknown saved browser falls back to it.
            _browser.SelectedIndex = 0;
            foreach (BrowserAuswahl eintrag in _browser.Items)
            {
                // Case-insensitive match; the default entry is skipped, so an empty saved value
                // keeps index 0.
                if (eintrag.Kennung.Length > 0 && string.Equals(eintrag.Kennung, gemerkt, StringComparison.OrdinalIgnoreCase))
                {
                    _browser.SelectedItem = eintrag;
                }
            }
        }

        /// <summary>
        /// Fällt bei der neuen Grenze Verlauf weg, wird das vorher bestätigt. False bedeutet:
        /// der Nutzer hat abgebrochen und die Einstellungen bleiben offen.
        /// </summary>
        private bool TresorVerlaufUebernehmen()
        {
            if (_tresor == null)
            {
                return true;
            }
            // -1 means unlimited, matching the negative VerlaufMaximum read in the constructor.
            int neu = _verlaufUnbegrenzt.Checked ? -1 : (int)_verlauf.Value;
            // An unchanged limit needs neither a question nor a write.
            if (neu == _tresor.VerlaufMaximum)
            {
                return true;
            }
            // Number of versions the new limit would drop; with 0 nothing is asked.
            int wegfaellt = _tresor.VerlaufUeberschuss(neu);
            if (wegfaellt > 0)
            {
                // Builds singular or plural, e.g. 1 gives "1 ältere Fassung", 3 gives "3 ältere
                // Fassungen".
                string frage = "Mit diesem Wert fallen " + wegfaellt +
                    (wegfaellt == 1 ? " ältere Fassung" : " ältere Fassungen") +
                    " in diesem Tresor sofort weg und lassen sich nicht zurückholen." +
                    "\n\nTrotzdem kürzen?";
                Func<string, bool> bestaetigen = Bestaetigen ??
                    (t => Meldung.Zeige(this, t, Text, MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == DialogResult.Yes);
                if (!bestaetigen(frage))
                {
                    return false;
                }
            }
            // Applied to the vault at once, before the settings are saved; TresorGeaendert tells
            // the caller that the vault changed.
            _tresor.VerlaufMaximumSetzenUndKuerzen(neu);
            TresorGeaendert = true;
            return true;
        }

        private void AutostartUebernehmen()
        {
            // Writes only when the checkbox differs from the state read at start.
            if (_autostart.Checked == _autostartVorher)
            {
                return;
            }
            // A write failure is logged and reported but does not stop saving the rest.
            try { Autostart.Setzen(_autostart.Checked); }
            catch (Exception ausnahme) when (ausnahme is SecurityException || ausnahme is UnauthorizedAccessException || ausnahme is IOException)
            {
                Protokoll.Fehler("Autostart setzen", ausnahme);
                Meldung.Zeige(this, "„Mit Windows starten“ ließ sich nicht ändern, weil Windows den Eintrag gerade nicht schreiben lässt. Die übrigen Einstellungen sind übernommen.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// History goes first because it is the only step that can cancel; everything after it runs
        /// to the end.
        /// </summary>
        private void Speichern()
        {
            if (!TresorVerlaufUebernehmen())
            {
                return;
            }
            // The numeric controls are already in range, so the casts keep their values.
            _einstellungen.SperreNachMinuten = (int)_minuten.Value;
            _einstellungen.BildschirmfotosErlauben = _bildschirmfotos.Checked;
            _einstellungen.ZwischenablageSekunden = (int)_ablage.Value;
            _einstellungen.PasswoerterAnzeigen = _passwoerterZeigen.Checked;
            _einstellungen.SperrenBeimMinimieren = _beimMinimieren.Checked;
            _einstellungen.AlterGrenzeTage = (int)_alter.Value;
            _einstellungen.AblaufVorlaufTage = (int)_vorlauf.Value;
            _einstellungen.DatenleckPruefungErlauben = _datenleck.Checked;
            _einstellungen.FeldsymbolZeigen = _feldsymbol.Checked;
            // Maps the reminder index to months, e.g. index 2 gives 3.
            _einstellungen.BerichtIntervallMonate = ErinnerungMonate[_erinnerung.SelectedIndex];
            // Only index 1 enables automatic checking.
            _einstellungen.BerichtAutomatisch = _erinnerungArt.SelectedIndex == 1;
            // Dasselbe Gerät wendet die Einstellung ohne Neustart an.
            PasswortFeld.BeimOeffnenAnzeigen = _passwoerterZeigen.Checked;
            // A null selection falls back to an empty Kennung, which means the Windows default.
            BrowserAuswahl gewaehlt = _browser.SelectedItem as BrowserAuswahl;
            _einstellungen.Browser = gewaehlt == null ? string.Empty : gewaehlt.Kennung;
            // Screen protection is switched immediately, not after a restart.
            Bildschirmschutz.Erlauben(_bildschirmfotos.Checked);
            AutostartUebernehmen();
            GeraetUebernehmen();
            // If writing fails, the in-memory values still apply until the program ends, as the
            // message says.
            try { _einstellungen.Speichern(); }
            catch (Exception ausnahme) when (ausnahme is IOException || ausnahme is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Einstellungen speichern", ausnahme);
                Meldung.Zeige(this, "Die Einstellungen ließen sich nicht speichern. Sie gelten, bis du das Programm beendest.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Setting the result closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Die Schnellentsperr-Wege im Browser: Hello, Handy, Code. Das Hauptpasswort steht
        /// nicht in der Liste, denn es geht immer.
        /// </summary>
        internal static readonly EntsperrWeg[] Schnellwege =
            new EntsperrWeg[] { EntsperrWeg.Hello, EntsperrWeg.Handy, EntsperrWeg.Code };

        /// <summary>Eine Browser-Auswahl. Kennung leer heißt der Windows-Standard.</summary>
        internal sealed class BrowserAuswahl
        {
            /// <summary>
            /// Empty for the Windows default, otherwise the installed browser's identifier that
            /// gets saved.
            /// </summary>
            public string Kennung;
            public string Name;

            /// <summary>
            /// The combo box shows the text returned here for each entry.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
