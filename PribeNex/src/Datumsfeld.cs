/*
 * Gives a DateTimePicker a dark look by subclassing its window, with one instance per control kept
 * in a weak table. In the dark scheme, WM_PAINT is taken over: the control paints itself into an
 * off-screen bitmap on white, each pixel is mapped through Dunkelpunkt (with a shared colour
 * cache), and the result is copied to the window. After WM_NCPAINT the frame is drawn over in dark
 * colours. Each DropDown recolours and resizes the month calendar. An antialiased copy of the font
 * is kept as an owned GDI handle and freed when it is replaced or the control's handle is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{
/// <summary>
/// Stellt Datumsfelder im dunklen Farbschema dar. Windows malt das Feld in ein Bild,
/// dessen Helligkeit danach umgekehrt wird; der Rahmen wird dunkel nachgezeichnet.
/// Der aufgeklappte Kalender ist ein eigenes Fenster und bekommt nach dem Aufklappen
/// seine Farben je Bereich gesetzt.
///
/// <para>Im hellen Farbschema behält das Feld sein gewohntes Windows-Aussehen.</para>
/// </summary>
public sealed class Datumsfeld : NativeWindow
{
    // ------------------------------------------------------------------
    // Windows-Botschaften und Strukturen
    // ------------------------------------------------------------------
    private const int WmPaint = 0x000F;
    /// <summary>
    /// Default handling runs first for this message, and then Rand draws over the frame.
    /// </summary>
    private const int WmNcPaint = 0x0085;
    /// <summary>
    /// Returns the handle of the month calendar while the dropdown is open, and zero otherwise.
    /// </summary>
    private const int DtmGetMonthCal = 0x1008;
    /// <summary>
    /// wParam selects the calendar area to colour; KalenderFaerben uses indices 0 to 5.
    /// </summary>
    private const int McmSetColor = 0x100A;
    private const int McmGetMinReqRect = 0x1009;

    /// <summary>
    /// Mirrors the Win32 LOGFONT layout with a 32-character Unicode face name; as a class it can be
    /// filled by Font.ToLogFont and passed to CreateFontIndirect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class Schriftbeschreibung
    {
        public int Hoehe, Breite, Neigung, Ausrichtung, Gewicht;
        public byte Kursiv, Unterstrichen, Durchgestrichen, Zeichensatz;
        public byte Ausgabegenauigkeit, Schnittgenauigkeit, Qualitaet, Familie;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;
    }

    /// <summary>
    /// An lParam of 1 asks the control to redraw with the new font straight away.
    /// </summary>
    private const int WmSetFont = 0x0030;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr fenster, IntPtr danach,
        int x, int y, int breite, int hoehe, uint flags);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr fenster, string thema, string liste);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontIndirect([In] Schriftbeschreibung beschreibung);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr objekt);

    /// <summary>
    /// Mirrors PAINTSTRUCT; the field order and the 32 reserved bytes must match for BeginPaint and
    /// EndPaint to marshal correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Malbereich
    {
        public IntPtr Geraet;
        public bool Loeschen;
        public Rechteck Flaeche;
        public bool Wiederherstellen, Aktualisieren;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserviert;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rechteck
    {
        public int Links, Oben, Rechts, Unten;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr BeginPaint(IntPtr fenster, ref Malbereich bereich);

    [DllImport("user32.dll")]
    private static extern bool EndPaint(IntPtr fenster, ref Malbereich bereich);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowDC(IntPtr fenster);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr fenster, IntPtr geraet);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(IntPtr fenster, IntPtr rechteck, IntPtr bereich, uint flags);

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr fenster, int nachricht, IntPtr w, IntPtr l);

    /// <summary>
    /// Passes the RECT by reference so the control can write the minimum calendar size into it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr fenster, int nachricht, IntPtr w, ref Rechteck l);

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr fenster);

    private readonly DateTimePicker feld;
    /// <summary>
    /// GDI font handle owned by this instance, zero when none; it may only be deleted through
    /// SchriftFreigeben.
    /// </summary>
    private IntPtr grauschrift = IntPtr.Zero;

    /// <summary>
    /// The events stay wired for the control's lifetime, so a recreated handle is subclassed again
    /// and given a new font, and a destroyed one is released along with the font. If no handle
    /// exists yet, the HandleCreated event does the attaching later.
    /// </summary>
    private Datumsfeld(DateTimePicker feld)
    {
        this.feld = feld;
        feld.HandleCreated += (s, e) => { AssignHandle(feld.Handle); Schrift(); };
        feld.HandleDestroyed += (s, e) => { ReleaseHandle(); SchriftFreigeben(); };
        feld.FontChanged += (s, e) => Schrift();
        feld.DropDown += (s, e) => KalenderFaerben();
        if (feld.IsHandleCreated)
        {
            AssignHandle(feld.Handle);
        }
    }

    /// <summary>
    /// Hängt die dunkle Darstellung an ein einzelnes Datumsfeld und zeichnet es neu.
    /// </summary>
    public static void Anhaengen(DateTimePicker feld)
    {
        if (feld == null)
        {
            return;
        }
        Datumsfeld genommen;
        // A second Anhaengen on the same control reuses the existing instance, so the event
        // handlers are never wired twice.
        if (!Felder.TryGetValue(feld, out genommen))
        {
            Felder.Add(feld, new Datumsfeld(feld));
        }
        // Looks the instance up again so that genommen is set whether it was just created or
        // already present.
        Felder.TryGetValue(feld, out genommen);
        genommen.Schrift();
        feld.Invalidate();
        // Including the frame invalidates the non-client area too, so WM_NCPAINT follows and Rand
        // redraws the border.
        if (feld.IsHandleCreated)
        {
            // RDW_INVALIDATE | RDW_FRAME
            RedrawWindow(feld.Handle, IntPtr.Zero, IntPtr.Zero, 0x0401u);
        }
    }

    /// <summary>
    /// Keys are held weakly, so an entry does not keep a control alive and goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<DateTimePicker, Datumsfeld> Felder =
        new ConditionalWeakTable<DateTimePicker, Datumsfeld>();

    private void Schrift()
    {
        // Without a handle, WM_SETFONT cannot be sent; the HandleCreated event calls this again.
        if (!feld.IsHandleCreated)
        {
            return;
        }
        if (Dunkel)
        {
            Schriftbeschreibung beschreibung = new Schriftbeschreibung();
            feld.Font.ToLogFont(beschreibung);
            beschreibung.Qualitaet = 4; // ANTIALIASED_QUALITY
            IntPtr neu = CreateFontIndirect(beschreibung);
            // The new font is set on the control before the old handle is deleted, so the control
            // never points at a deleted font.
            SendMessage(feld.Handle, WmSetFont, neu, (IntPtr)1);
            SchriftFreigeben();
            grauschrift = neu;
        }
        else if (grauschrift != IntPtr.Zero)
        {
            // Back in the light scheme after a dark font was set: the control gets a handle for
            // its own Font, and the antialiased copy is freed.
            SendMessage(feld.Handle, WmSetFont, feld.Font.ToHfont(), (IntPtr)1);
            SchriftFreigeben();
        }
    }

    private void SchriftFreigeben()
    {
        if (grauschrift != IntPtr.Zero)
        {
            DeleteObject(grauschrift);
            grauschrift = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Färbt einen ganzen Fensterbaum - geeignet für Einstellungsdialoge, die Zeitfelder
    /// enthalten, vor dem Anzeigen.
    /// </summary>
    public static void AlleAnhaengen(Control wurzel)
    {
        // Walks the tree depth-first and attaches to every DateTimePicker it finds; a null root is
        // ignored.
        if (wurzel == null)
        {
            return;
        }
        DateTimePicker als = wurzel as DateTimePicker;
        if (als != null)
        {
            Anhaengen(als);
        }
        foreach (Control kind in wurzel.Controls)
        {
            AlleAnhaengen(kind);
        }
    }

    private static bool Dunkel
    {
        get { return Farbschema.IstDunkel; }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmPaint)
        {
            // A control with zero width or height falls through to default painting, since a
            // zero-sized Bitmap cannot be created.
            if (Dunkel && !feld.IsDisposed && feld.Width > 0 && feld.Height > 0)
            {
                Zeichne();
                return;
            }
        }
        base.WndProc(ref m);
        if (m.Msg == WmNcPaint && Dunkel && !feld.IsDisposed)
        {
            Rand();
        }
    }

    /// <summary>
    /// Lässt Windows das Feld auf weißem Grund in ein Bild malen, kehrt dessen
    /// Helligkeit um und gibt das Bild im Malbereich aus.
    /// </summary>
    private void Zeichne()
    {
        // BeginPaint validates the update region; the control then paints through base.WndProc
        // with the bitmap's device context in wParam instead of onto the window.
        Malbereich malbereich = new Malbereich();
        IntPtr fensterGeraet = BeginPaint(Handle, ref malbereich);
        try
        {
            using (Bitmap abbild = new Bitmap(feld.ClientSize.Width, feld.ClientSize.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics gemalt = Graphics.FromImage(abbild))
                {
                    // A white ground ends up as the dark background once the colours are mapped.
                    gemalt.Clear(Color.White);
                    IntPtr geraet = gemalt.GetHdc();
                    try
                    {
                        Message m = Message.Create(Handle, WmPaint, geraet, IntPtr.Zero);
                        base.WndProc(ref m);
                    }
                    finally
                    {
                        gemalt.ReleaseHdc(geraet);
                    }
                }
                // Pixels are changed only after the Graphics object is disposed and its device
                // context released.
                Umkehren(abbild);
                using (Graphics grafik = Graphics.FromHdc(fensterGeraet))
                {
                    // The whole client-sized image is drawn at the origin, whatever the update
                    // rectangle was.
                    grafik.DrawImageUnscaled(abbild, 0, 0);
                }
            }
        }
        finally
        {
            EndPaint(Handle, ref malbereich);
        }
    }

    // Zwischenspeicher bereits umgerechneter Farben, auf 20000 Einträge begrenzt.
    private static readonly Dictionary<int, int> Umgekehrt = new Dictionary<int, int>();

    /// <summary>
    /// Ersetzt jeden Bildpunkt eines 32-Bit-Bilds durch seine dunkle Entsprechung.
    /// </summary>
    private static void Umkehren(Bitmap bild)
    {
        Rectangle vollflaeche = new Rectangle(0, 0, bild.Width, bild.Height);
        System.Drawing.Imaging.BitmapData daten = bild.LockBits(vollflaeche,
            System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Stride is in bytes, so a 32-bit row holds Stride/4 ints; for example, 100×20 pixels
            // gives a stride of 400, so 100 × 20 = 2000 values.
            int anzahl = daten.Stride / 4 * bild.Height;
            int[] werte = new int[anzahl];
            System.Runtime.InteropServices.Marshal.Copy(daten.Scan0, werte, 0, anzahl);
            for (int i = 0; i < anzahl; i++)
            {
                // Alpha is forced to opaque, so the cache key and the mapped colour are the same
                // for any alpha.
                int farbe = werte[i] | unchecked((int)0xFF000000);
                int neu;
                if (!Umgekehrt.TryGetValue(farbe, out neu))
                {
                    neu = Dunkelpunkt(Color.FromArgb(farbe)).ToArgb();
                    // Once the cache has 20000 entries it stops growing, and further new colours
                    // are computed every time.
                    if (Umgekehrt.Count < 20000)
                    {
                        Umgekehrt[farbe] = neu;
                    }
                }
                werte[i] = neu;
            }
            System.Runtime.InteropServices.Marshal.Copy(werte, 0, daten.Scan0, anzahl);
        }
        finally
        {
            bild.UnlockBits(daten);
        }
    }

    /// <summary>
    /// Kehrt die Helligkeit einer Farbe um und dämpft ihre Sättigung leicht.
    /// </summary>
    internal static Color Dunkelpunkt(Color farbe)
    {
        // The hue is kept, saturation is scaled by 0.8, and lightness becomes 0.9 − 0.75·l. White
        // (l = 1, s = 0) gives l = 0.15, and every channel is round(0.15 × 255) = 38, so the
        // result is (38, 38, 38).
        float helle = farbe.GetBrightness();
        return AusHsl(farbe.GetHue(), farbe.GetSaturation() * 0.8f,
            0.9f - helle * 0.75f);
    }

    private static Color AusHsl(float h, float s, float l)
    {
        // q and p are the highest and lowest channel values; with s = 0 both equal l, which gives
        // a gray.
        float q = l < (float)0.5 ? l * (1 + s) : l + s - l * s;
        float p = 2 * l - q;
        float t = h / 360;
        Func<float, float> kanal = (float u) =>
        {
            if (u < 0)
            {
                u += 1;
            }
            if (u > 1)
            {
                u -= 1;
            }
            // Piecewise ramp over the wrapped hue: it rises from p to q up to 1/6, stays at q
            // until 1/2, falls back to p by 2/3, and stays at p after that.
            if (u < 0.16666667f)
            {
                return p + (q - p) * 6 * u;
            }
            if (u < 0.5f)
            {
                return q;
            }
            if (u < 0.6666667f)
            {
                return p + (q - p) * (0.6666667f - u) * 6;
            }
            return p;
        };
        // Red and blue sample the hue a third of a turn either side of green, and kanal wraps each
        // argument back into 0..1.
        return Color.FromArgb((int)Math.Round(kanal(t + 0.33333334f) * 255),
            (int)Math.Round(kanal(t) * 255), (int)Math.Round(kanal(t - 0.33333334f) * 255));
    }

    /// <summary>
    /// Zeichnet den äußeren Rahmen des Felds in dunklen Farben nach.
    /// </summary>
    private void Rand()
    {
        // The window device context includes the non-client area, so (0, 0) is the outer corner of
        // the whole control.
        IntPtr geraet = GetWindowDC(Handle);
        if (geraet == IntPtr.Zero)
        {
            return;
        }
        try
        {
            using (Graphics grafik = Graphics.FromHdc(geraet))
            {
                using (Pen hell = new Pen(Dunkelpunkt(
                    Color.FromArgb(226, 230, 235))))
                using (Pen dunkelgrau = new Pen(Dunkelpunkt(
                    Color.White)))
                {
                    // An outer one-pixel line, then a second line one pixel inside it; the inner
                    // one uses white mapped to (38, 38, 38).
                    grafik.DrawRectangle(hell, 0, 0, feld.Width - 1, feld.Height - 1);
                    grafik.DrawRectangle(dunkelgrau, 1, 1, feld.Width - 3, feld.Height - 3);
                }
            }
        }
        finally
        {
            // Pairs with GetWindowDC; this runs even if drawing throws.
            ReleaseDC(Handle, geraet);
        }
    }

    /// <summary>
    /// Setzt die Farben des aufgeklappten Kalenders, schaltet dessen Windows-Thema ab
    /// und passt seine Größe an die kleinste nötige Fläche an.
    /// </summary>
    private void KalenderFaerben()
    {
        // Runs on each DropDown, because the calendar window exists only while it is open.
        if (!Dunkel || !feld.IsHandleCreated)
        {
            return;
        }
        IntPtr kalender = SendMessage(Handle, DtmGetMonthCal, IntPtr.Zero, IntPtr.Zero);
        if (kalender == IntPtr.Zero)
        {
            return;
        }
        // Empty theme names turn off visual styles for the calendar, so the MCM_SETCOLOR colours
        // are applied.
        SetWindowTheme(kalender, string.Empty, string.Empty);
        // hell is white mapped to dark (background); dunkel is black mapped to light (text).
        int hell = ColorTranslator.ToWin32(Dunkelpunkt(Color.White));
        int dunkel = ColorTranslator.ToWin32(Dunkelpunkt(Color.Black));
        // Hintergrund, Schrift, Titelhintergrund, Titelschrift,
        // Monatshintergrund, Tage der Nachbarmonate.
        SendMessage(kalender, McmSetColor, (IntPtr)0, (IntPtr)hell);
        SendMessage(kalender, McmSetColor, (IntPtr)1, (IntPtr)dunkel);
        // The title background is a fixed blue that is not passed through Dunkelpunkt.
        SendMessage(kalender, McmSetColor, (IntPtr)2,
            (IntPtr)ColorTranslator.ToWin32(Color.FromArgb(38, 132, 219)));
        SendMessage(kalender, McmSetColor, (IntPtr)3,
            (IntPtr)ColorTranslator.ToWin32(Color.White));
        SendMessage(kalender, McmSetColor, (IntPtr)4,
            (IntPtr)hell);
        SendMessage(kalender, McmSetColor, (IntPtr)5,
            (IntPtr)ColorTranslator.ToWin32(Dunkelpunkt(
                Color.FromArgb(150, 150, 150))));
        Rechteck mindestflaeche = new Rechteck();
        // A nonzero result means the rectangle was filled; otherwise the calendar keeps its size.
        if (SendMessage(kalender, McmGetMinReqRect, IntPtr.Zero, ref mindestflaeche) != IntPtr.Zero)
        {
            int breite = mindestflaeche.Rechts - mindestflaeche.Links;
            int hoehe = mindestflaeche.Unten - mindestflaeche.Oben;
            IntPtr eltern = GetParent(kalender);
            // SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE
            SetWindowPos(kalender, IntPtr.Zero, 0, 0, breite, hoehe, 0x0016u);
            if (eltern != IntPtr.Zero)
            {
                // The parent dropdown window is made two pixels larger in each dimension than the
                // calendar it contains.
                SetWindowPos(eltern, IntPtr.Zero, 0, 0, breite + 2, hoehe + 2, 0x0016u);
            }
        }
    }
}
}
