/*
 * Builds the main window and switches it between a locked view (master password, quick-unlock
 * options, emergency-sheet link) and a vault view, depending on whether a vault object is held.
 * The constructor sets up a fixed sequence: it creates the unlock button, builds the locked view,
 * the vault view and the menus, fills the status strip, adds the panels, wires the idle-lock
 * watcher, and then either opens the passed vault or shows the lock. While the window is meant to
 * stay in the notification area, requests to show it are turned into hiding. Most other members
 * share state through the many flag fields declared here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PribeNex;
using WelraNo.Abgleich;
using WelraNo.Sicherheit;
using WelraNo.Tresore;

namespace WelraNo.App;

/// <summary>
/// Das Hauptfenster: Filter links, die Tabelle der Einträge, ein Infofeld unten.
/// </summary>
internal sealed partial class HauptFenster : Form
{
    /// <summary>
    /// Column positions 0 to 4 of the entry table, internal so code outside this class can use the
    /// same positions by name.
    /// </summary>
    internal const int SpalteTitel = 0;
    internal const int SpalteBenutzer = 1;
    internal const int SpalteWebseite = 2;
    internal const int SpalteArt = 3;
    internal const int SpalteGeaendert = 4;

    private readonly string _pfad;
    /// <summary>
    /// A 20-second pop time keeps the long multi-sentence hints on screen; 400 ms delays their
    /// first appearance.
    /// </summary>
    private readonly ToolTip _hinweise = new() { AutoPopDelay = 20_000, InitialDelay = 400, ReshowDelay = 100 };
    private readonly Seitenleiste _filter = new() { Dock = DockStyle.Left, Name = "filter" };
    private readonly MenuStrip _menue = new() { ShowItemToolTips = true };
    private readonly ContextMenuStrip _kontext = new() { ShowItemToolTips = true };
    private readonly Panel _sperrAnsicht = new() { Dock = DockStyle.Fill };
    private readonly Panel _tresorAnsicht = new() { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(8) };
    private readonly TextBox _passwortFeld = Bau.Geheimfeld(320);
    private readonly Button _entsperren;
    /// <summary>
    /// Assigned in SperrAnsichtBauen, which the constructor runs before anything can use it; null!
    /// only silences the nullable warning.
    /// </summary>
    private Button _helloEntsperren = null!;
    private bool _helloLaeuft;
    private Button _codeKnopf = null!;
    private FlowLayoutPanel _codeBereich = null!;
    private Button _handyKnopf = null!;
    private FlowLayoutPanel _handyBereich = null!;
    private Button _handyAbbrechen = null!;
    private bool _handyLaeuft;
    private CancellationTokenSource? _handyAbbruch;
    private Tresor? _tresor;
    private GeschuetzterWert? _schluessel;
    private GeschuetzterWert? _bisherigerSchluessel;
    private bool _oeffnet;
    private bool _speichert;
    private readonly Label _sperrMeldung = Bau.Meldung();
    private readonly TextBox _suche = new() { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0) };
    private readonly Eintragsliste _liste = new() { Dock = DockStyle.Fill };
    private readonly Label _leer = new()
    {
        Anchor = AnchorStyles.Top, AutoSize = true, TextAlign = ContentAlignment.TopCenter,
        Visible = false, ForeColor = SystemColors.GrayText, Padding = new Padding(0, 8, 0, 8)
    };
    private readonly TableLayoutPanel _leerFlaeche = new()
    {
        Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Visible = false
    };
    private readonly Figur _leerFigur = new() { Anchor = AnchorStyles.Bottom, Visible = false };
    private readonly FlowLayoutPanel _leerKnoepfe = new() { AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Anchor = AnchorStyles.Top,
        Margin = new Padding(0, 4, 0, 0) };
    private readonly Button _ersterEintrag = new Stilknopf("add", Knopfart.Sym) { Text = "Ersten Eintrag anlegen",
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 8, 8) };
    private readonly Button _leerNorton = new Stilknopf("arrow_import", Knopfart.Dunkel) { Text = "Aus Norton übernehmen …",
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 8) };
    private readonly Button _sucheLeeren = new Stilknopf("dismiss", Knopfart.Dunkel) { Text = "Suche leeren",
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
    private readonly TableLayoutPanel _erfolg = new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 3, RowCount = 1, Visible = false, Padding = new Padding(8, 4, 8, 4)
    };
    private readonly Figur _erfolgFigur = new() { Anchor = AnchorStyles.Left };
    private readonly Label _erfolgText = new()
    {
        Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0)
    };
    private readonly Button _erfolgZu = new() { Text = "×", FlatStyle = FlatStyle.Flat,
        Anchor = AnchorStyles.Right, TabStop = false, AccessibleName = "Hinweis schließen" };
    /// <summary>
    /// 12_000 ms, i.e. the timer ticks after 12 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _erfolgUhr = new() { Interval = 12_000 };
    // Jede Meldung bekommt ihr eigenes Feld, sie teilen sich nur den Platz.
    private readonly StatusStrip _statusleiste = new Statusleiste()
    { ShowItemToolTips = true, RenderMode = ToolStripRenderMode.ManagerRenderMode };
    private readonly ToolStripStatusLabel _anzahl =
        new() { ToolTipText = "So viele Einträge zeigt die Liste gerade, bei einer Suche oder einem Filter von wie vielen insgesamt." };
    private readonly ToolStripStatusLabel _status =
        new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft,
            ToolTipText = "Was zuletzt passiert ist, etwa wann zuletzt gespeichert wurde." };
    private readonly ToolStripStatusLabel _neueVersion = new()
    {
        IsLink = true, Visible = false
    };
    private readonly ToolStripStatusLabel _berichtFaellig = new()
    {
        IsLink = true, Visible = false
    };
    private readonly ToolStripStatusLabel _probezeit = new()
    {
        IsLink = true, Visible = false
    };
    private readonly List<ToolStripItem> _nurOffen = new();
    private readonly List<ToolStripItem> _nurEintrag = new();
    /// <summary>
    /// Schrift adds every font it creates to this list.
    /// </summary>
    private readonly List<Font> _schriften = new();
    private readonly TextBox _codeFeld = Bau.Feld(120);
    private readonly Label _handyText = new()
    {
        AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 6, 8, 0)
    };
    /// <summary>
    /// The lambda reads Verbindung only when the sync object invokes it, so Verbindung may be
    /// assigned after this window exists, but it must be non-null by then or the call throws.
    /// </summary>
    private readonly Abgleich _abgleich = new(adresse => Verbindung!(adresse));
    /// <summary>
    /// 300_000 ms is five minutes; the delay timer below uses 3_000 ms, three seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _abgleichUhr = new() { Interval = 300_000 };
    private readonly System.Windows.Forms.Timer _abgleichVerzoegerung = new() { Interval = 3_000 };
    private readonly ToolStripStatusLabel _abgleichStatus = new()
    {
        Visible = false, ToolTipText = "Stand des Abgleichs mit dem Server. Klick öffnet Konto und Abgleich. F5 gleicht sofort ab.",
        IsLink = false
    };
    private readonly List<KeyValuePair<EintragsArt?, ToolStripMenuItem>> _ansichtArten = new();
    private readonly List<ToolStripMenuItem> _ansichtSortierung = new();
    private readonly List<ToolStripMenuItem> _favoritPunkte = new();
    private readonly List<ToolStripMenuItem> _binEintragPunkte = new();
    private readonly List<ToolStripMenuItem> _loeschenPunkte = new();
    private readonly List<ToolStripMenuItem> _binLeerenPunkte = new();
    private readonly BrowserBremse _browserBremse = new();
    private readonly BrowserVorgang _browserVorgang = new();
    private readonly Kandidaten _kandidaten = new();
    /// <summary>
    /// 15_000 ms, fifteen seconds per tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _kandidatenUhr = new() { Interval = 15_000 };
    private Aktionsleiste _aktionen = null!;
    private EintragsArt? _art;
    private Ansicht _ansicht;
    private string? _filterSchluessel;
    private Seiteneintrag? _filterKorb;
    private bool _ziehtEintraege;
    private PapierkorbZiehen? _korbZiehen;
    private List<Eintrag> _letztGeloeschte = new();
    private readonly ToolStripStatusLabel _rueckgaengig = new("Rückgängig") { IsLink = true, Visible = false,
        ToolTipText = "Holt die eben gelöschten Einträge aus dem Papierkorb zurück (Strg+Z)." };
    private readonly List<ToolStripItem> _kontextPunkte = new();
    private ToolStripItem? _kontextWebseite, _kontextBenutzer, _kontextOeffnenMit, _menueOeffnenMit;
    private ToolStripDropDownButton _zahnrad = null!;
    /// <summary>
    /// The hold time is taken from the settings once, when the window is built; later changes to
    /// ZwischenablageSekunden do not reach this instance through this line.
    /// </summary>
    private readonly Zwischenablage _zwischenablage =
        new(Zwischenablage.HaltezeitAus(Oberflaeche.Einstellungen.ZwischenablageSekunden));
    private ToolStripMenuItem _kontextTotp = null!, _menueTotp = null!;
    private ToolStripMenuItem _kontextLeck = null!;
    private readonly SperrWaechter _sperre = new(SperrWaechter.SystemLeerlauf);
    private Tresor? _startLecksTresor;
    private Dictionary<string, long>? _startLecks;
    private Dictionary<string, DateTime>? _startLecksStand;
    private ToolStripMenuItem _abgleichenPunkt = null!;
    private bool _imAbgleich, _abgleichLaeuft, _abgleichNachholen, _abgleichAngehalten, _ungespeichert;
    private bool _sperrenNachSpeichern, _nutzungOffen, _sperreWaehrendOeffnen, _schliessenNachSpeichern, _aufgeraeumt;
    private BrowserKanal? _browserKanal;
    internal static string? KanalName;
    private bool _wirklichBeenden;
    private bool _verborgenBleiben;
    private bool _verborgenGestartet;
    private ToolStripMenuItem _ansichtFavoriten = null!, _ansichtPapierkorb = null!;
    private const string NurHauptpasswortText =
        "Nach 5 Fehlversuchen geht bis zur nächsten Eingabe des Hauptpassworts nur das Hauptpasswort.";
    private bool _schnellGebremstErfasst;
    private bool _browserGebremstErfasst;
    private const string NotfalldateiNichtGeschrieben = "Dein neues Hauptpasswort gilt ab sofort. Die Notfalldatei neben dem Tresor ließ sich aber nicht schreiben, deshalb öffnet dein Notfallblatt den Tresor nicht mehr.\r\n\r\nErstelle über Datei → Neues Notfallblatt erstellen ein neues, sobald du in den Ordner des Tresors schreiben kannst.";
    private const string Nbsp = "\u00A0";
    private const string CodeText =
        "Für dein Konto ist der zweite Faktor eingeschaltet. Trag den aktuellen Code ein, damit das neue Hauptpasswort auch beim Server gilt.";
    private bool _kontoWechselAusstehend;
    private CancellationTokenSource? _erinnernAbbruch;
    internal event EventHandler? ZustandGeaendert;
    internal Infobereich? Infobereich { get; set; }
    internal Figurpose? LeerFigur { get; private set; }

    /// <summary>
    /// Passing an already opened vault together with its key skips the locked view; otherwise the
    /// window starts locked. When nortonImportStarten is true, the import runs once the window is
    /// first shown.
    /// </summary>
    public HauptFenster(string pfad, Tresor? offen = null, GeschuetzterWert? schluessel = null, bool nortonImportStarten = false)
    {
        _pfad = pfad;
        // Records this vault's path in the static quick-unlock state before any view is built.
        Schnellentsperren.AktuellerTresor = pfad;
        Text = "WelraNo";
        Size = new Size(980, 640);
        MinimumSize = new Size(640, 420);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        // With KeyPreview the form gets key events before the focused control, so window-wide
        // shortcuts work from any field.
        KeyPreview = true;
        Font = SystemFonts.MessageBoxFont;
        Oberflaeche.Anmelden(this);

        // Must exist before SperrAnsichtBauen, which puts this button into the password row.
        _entsperren = Bau.Hauptknopf("Entsperren", (s, e) => Entsperren());
        SperrAnsichtBauen();
        TresorAnsichtBauen();
        MenueBauen();

        // The array order fixes the left-to-right order in the strip; _status has Spring set, so
        // it takes the leftover width and pushes the later items to the right edge.
        _statusleiste.Items.AddRange(new ToolStripItem[]
            { _anzahl, _abgleichStatus, _status, _rueckgaengig, _berichtFaellig, _probezeit, _neueVersion });
        _berichtFaellig.Click += (s, e) => BerichtOeffnen();
        _probezeit.Click += (s, e) => LizenzRegistrieren();
        ProbezeitAnzeigen();

        // Both links use one color, and setting their visited color to the same value keeps a
        // clicked link from changing color.
        _rueckgaengig.LinkColor = Farbschema.Farbe(Color.FromArgb(200, 90, 0));
        _berichtFaellig.LinkColor = _rueckgaengig.LinkColor;
        _berichtFaellig.VisitedLinkColor = _rueckgaengig.LinkColor;
        _rueckgaengig.VisitedLinkColor = _rueckgaengig.LinkColor;
        _rueckgaengig.Click += (s, e) => GeloeschteZurueckholen();

        _abgleichStatus.Click += (s, e) =>
        {
            // Uses Offen rather than a plain vault check, so the click does nothing while a lock
            // is waiting for a save to finish.
            if (Offen)
                KontoOeffnen();
        };
        // Rebuilding the tooltip on every text change keeps it in step with the current sync
        // state.
        _abgleichStatus.TextChanged += (s, e) =>
            _abgleichStatus.ToolTipText = "Stand des Abgleichs: " + _abgleichStatus.Text
                + ". Klick öffnet Konto und Abgleich. F5 gleicht sofort ab.";

        // WinForms docks controls in reverse order of addition, so the menu and the status strip
        // claim the top and bottom edges first and the two Fill panels share what is left; only
        // one of them is visible at a time.
        Controls.Add(_tresorAnsicht);
        Controls.Add(_sperrAnsicht);
        Controls.Add(_statusleiste);
        Controls.Add(_menue);
        MainMenuStrip = _menue;

        // The setting is in minutes and is read once here.
        _sperre.SperreNach = TimeSpan.FromMinutes(Oberflaeche.Einstellungen.SperreNachMinuten);
        // The watcher may raise this event off the UI thread; BeginInvoke queues Sperren on the UI
        // thread without waiting, and the IsDisposed check stops work on a window that is already
        // gone.
        _sperre.SperreNoetig += (s, e) =>
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(Sperren));
                return;
            }
            Sperren();
        };

        UpdateHinweisAnmelden();
        if (offen is not null)
            Geoeffnet(offen, schluessel);
        else
            ZeigeSperre();

        // Hooking Shown lets the window appear before the import starts.
        if (nortonImportStarten)
            Shown += (s, e) => NortonImport();
    }

    /// <summary>
    /// True whenever no vault is held; unlike Offen, it stays false while a lock is pending after a
    /// save.
    /// </summary>
    internal bool IstGesperrt => _tresor is null;

    internal bool VerborgenGestartet
    {
        get => _verborgenGestartet;
        // Setting true also creates the window handle without showing the window, so BeginInvoke
        // and window messages work while it stays hidden.
        set
        {
            _verborgenGestartet = value;
            _verborgenBleiben = value;
            if (value && !IsHandleCreated && !IsDisposed)
                CreateHandle();
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // As long as _verborgenBleiben is set, every request to show is turned into a hide, but
        // the handle is still created so the form keeps working in the background.
        if (value && _verborgenBleiben)
        {
            if (!IsHandleCreated)
                CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    internal void AusInfobereichZeigen()
    {
        if (IsDisposed)
            return;
        // Must be cleared before Show, or SetVisibleCore would turn the Show back into a hide.
        _verborgenBleiben = false;
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Show();
        Activate();
        // When locked, focus goes to the password field, but only if it is enabled, since focusing
        // a disabled field does nothing useful.
        if (_tresor is null && _passwortFeld.Enabled)
            _passwortFeld.Focus();
    }

    internal void VerbergenInInfobereich()
    {
        if (IsDisposed)
            return;
        Hide();
        // Without a notification-area icon there is nowhere to show the hint, so hiding is all
        // that happens.
        if (Infobereich == null)
            return;

        var geraet = GeraeteEinstellungen.Laden();
        // The hint appears once per device; the flag is persisted right after showing it.
        if (geraet.InfobereichHinweisGezeigt)
            return;

        Infobereich.Sprechblase("WelraNo läuft im Infobereich weiter. Beenden geht mit der rechten Maustaste auf das Symbol oder über Datei → Beenden.");
        geraet.InfobereichHinweisGezeigt = true;
        // A failed save is only logged, so hiding still succeeds; in that case the hint can appear
        // again on a later hide.
        try
        {
            geraet.Speichern();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Protokoll.Fehler("Geräte-Optionen speichern", ex);
        }
    }

    internal void Beenden()
    {
        if (IsDisposed)
            return;
        // While FensterOffen is true, exiting brings the window back instead of closing it.
        if (FensterOffen)
        {
            AusInfobereichZeigen();
            return;
        }
        // Set before Close so that code running during closing can tell a real exit from a plain
        // close.
        _wirklichBeenden = true;
        Close();
    }

    private void ZustandMelden() => ZustandGeaendert?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// False both when no vault is held and when a lock has been requested after the running save.
    /// </summary>
    private bool Offen => _tresor is not null && !_sperrenNachSpeichern;

    /// <summary>
    /// Scales the window's font; for example, a 9-point font with factor 1.5 gives 13.5 points in
    /// the given style.
    /// </summary>
    private Font Schrift(float faktor, FontStyle stil)
    {
        var schrift = new Font(Font.FontFamily, Font.Size * faktor, stil);
        _schriften.Add(schrift);
        return schrift;
    }

    private void SperrAnsichtBauen()
    {
        var spalte = Bau.Spalte();
        // Anchor None inside the 1×1 grid built at the end of this method centers the column in
        // the locked view.
        spalte.Anchor = AnchorStyles.None;

        var titel = new Label
        {
            Text = "Tresor gesperrt", AutoSize = true, Font = Schrift(1.5f, FontStyle.Bold), Margin = new Padding(0)
        };
        _hinweise.SetToolTip(titel, "Deine Passwörter sind verschlüsselt. Zum Öffnen brauchst du dein Hauptpasswort.");

        // The icon can be null; then the title stands alone and gets only a bottom margin.
        var bild = Programmsymbol.Bild(72);
        if (bild != null)
        {
            var symbol = new PictureBox
            {
                Image = bild, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(48, 48), Margin = new Padding(0)
            };
            _hinweise.SetToolTip(symbol, "WelraNo " + Oberflaeche.Version);
            // The 10-pixel top margin moves the title down to sit beside the 48-pixel icon.
            titel.Margin = new Padding(8, 10, 0, 0);
            var kopf = Bau.Zeile(new Control[] { symbol, titel });
            kopf.Margin = new Padding(0, 0, 0, 8);
            spalte.Controls.Add(kopf);
        }
        else
        {
            titel.Margin = new Padding(0, 0, 0, 8);
            spalte.Controls.Add(titel);
        }

        // The label shows the path in short form; the tooltip carries the full path.
        var datei = new KurzPfadLabel { Pfad = _pfad, Margin = new Padding(0, 0, 0, 8) };
        _hinweise.SetToolTip(datei, "Diese Tresordatei wird geöffnet:\n" + _pfad);
        spalte.Controls.Add(datei);

        var beschriftung = Bau.Beschriftung("Hauptpasswort");
        spalte.Controls.Add(beschriftung);

        _passwortFeld.Margin = new Padding(3, 0, 8, 0);
        _passwortFeld.Anchor = AnchorStyles.Left;

        _helloEntsperren = Bau.Knopf("Mit Windows Hello entsperren", (s, e) => MitHelloEntsperren());
        // Starts hidden; the button is not offered until it is made visible.
        _helloEntsperren.Visible = false;
        _helloEntsperren.Anchor = AnchorStyles.Left;
        _hinweise.SetToolTip(_helloEntsperren,
            "Öffnet den Tresor mit deiner Windows-PIN oder deinem Fingerabdruck. Windows fragt danach in einem eigenen Fenster.\nDas Hauptpasswort geht immer.");

        // Controls are laid out in this order from left to right: field, the Auge control from
        // PasswortFeld.Fuer, the unlock button, and the hidden button.
        var passwortZeile = Bau.Zeile(new Control[]
        {
            _passwortFeld, PasswortFeld.Fuer(_passwortFeld, _hinweise, null).Auge, _entsperren, _helloEntsperren
        });
        spalte.Controls.Add(passwortZeile);

        // Matches the path label's width to the password row, with at least 120 pixels; for
        // example, a row 410 pixels wide gives the label 410. Writing only on change avoids
        // starting a new layout pass for nothing.
        void PfadBreite()
        {
            int breite = Math.Max(120, Math.Max(passwortZeile.Width, passwortZeile.PreferredSize.Width));
            if (datei.Width != breite)
                datei.Width = breite;
        }
        PfadBreite();
        // Runs again after each layout or font change of the row, since both can change its width.
        passwortZeile.Layout += (s, e) => PfadBreite();
        passwortZeile.FontChanged += (s, e) => PfadBreite();

        // Quick-unlock controls are added here, so they appear below the password row and above
        // the error message.
        SchnellwegeBauen(spalte);

        _hinweise.SetToolTip(_sperrMeldung, "Warum das Entsperren nicht geklappt hat.");
        spalte.Controls.Add(_sperrMeldung);

        var notfall = new LinkLabel
        {
            Text = "Hauptpasswort vergessen? Mit dem Notfallblatt öffnen", AutoSize = true, Margin = new Padding(0, 12, 0, 0)
        };
        notfall.LinkClicked += (s, e) => MitNotfallblattOeffnen();
        spalte.Controls.Add(notfall);

        _hinweise.SetToolTip(_passwortFeld, "Das Hauptpasswort, das du beim Anlegen des Tresors festgelegt hast.");
        // The label gets the same hint as the field it describes.
        _hinweise.SetToolTip(beschriftung, _hinweise.GetToolTip(_passwortFeld));
        _hinweise.SetToolTip(_entsperren,
            "Öffnet den Tresor. Das dauert etwa eine Sekunde, weil das Hauptpasswort absichtlich langsam geprüft wird.");
        _hinweise.SetToolTip(notfall,
            "Öffnet den Tresor mit den 24 Wörtern vom Notfallblatt.\nDanach legst du ein neues Hauptpasswort fest.");

        // A single cell sized at 100 % in both directions fills the view, so the centered column
        // stays in the middle when the window is resized.
        var raster = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
        raster.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        raster.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        raster.Controls.Add(spalte);
        _sperrAnsicht.Controls.Add(raster);
    }
}
