using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PribeNex
{
    /// <summary>
    /// Die linke Navigation: Einträge mit Symbol und Namen, nach Gruppen geordnet, darüber ein rundes Kopfbild
    /// mit Schriftzug.
    ///
    /// Die Breite ist umschaltbar zwischen Name + Symbol und bloßem Symbol. Eingeklappt bleiben nur die
    /// Symbole stehen, die Namen zeigt dann der Tipp.
    /// </summary>
    public sealed class Seitenleiste : Control
    {
        /// <summary>Schrift dieser Leiste. Ohne Angabe die Schrift des Fensters.</summary>
        public Font Schrift { get; set; }

        /// <summary>
        /// Schrift für den aktiven Eintrag und den Schriftzug neben dem Kopfbild.
        /// Ohne Angabe die fette Form der Schrift der Leiste.
        /// </summary>
        public Font SchriftAktiv { get; set; }

        /// <summary>Schrift der Gruppenüberschriften. Ohne Angabe die kleinere Schrift abgeleitet von der normalen.</summary>
        public Font SchriftGruppe { get; set; }

        /// <summary>Das runde Bild über den Einträgen.</summary>
        public Image Kopfbild
        {
            get { return kopfbild; }
            set { kopfbild = value; Invalidate(); }
        }

        /// <summary>Schriftzug neben dem Kopfbild. Ohne Text steht dort allein das Bild.</summary>
        public string Kopftext
        {
            get { return kopftext; }
            set { kopftext = value; Invalidate(); }
        }

        /// <summary>Unter dem Schriftzug stehender Zusatz in kleinerer Schrift.</summary>
        public string Kopfzusatz
        {
            get { return kopfzusatz; }
            set { kopfzusatz = value; Invalidate(); }
        }

        /// <summary>Der Hinweis an der ganzen Markenzeile. Ohne Text kein Tipp.</summary>
        public string Kopfhinweis { get; set; }

        /// <summary>Der aktive Eintrag, hervorgehoben mit Hintergrund und Strich.</summary>
        public Seiteneintrag Aktiv
        {
            get { return aktiv; }
            set { aktiv = value; Invalidate(); }
        }

        /// <summary>Meldet, dass die Nutzerin die Leiste ein- oder ausgeklappt hat.</summary>
        public event EventHandler EingeklapptGeaendert;

        // -- Gestalt ----------------------------------------------------------

        /// <summary>Rechnet die Grundmaße der Leiste in Bildpunkte um.</summary>
        public Func<int, int> Masse { get; set; } = Lesehilfe.Skaliere;

        /// <summary>Die Farben dieser Leiste.</summary>
        public Seitenleistenfarben Farben { get; set; } = new Seitenleistenfarben();

        private int Mass(int basis) { return Masse(basis); }

        /// <summary>Name des Knopfs zum Einklappen.</summary>
        public string TextEinklappen { get; set; } = "Menü einklappen";

        /// <summary>Name des Knopfs zum Ausklappen.</summary>
        public string TextAusklappen { get; set; } = "Menü ausklappen";

        /// <summary>Tipp des Knopfs zum Einklappen.</summary>
        public string HinweisEinklappen { get; set; } = "Zeigt links nur die Symbole, der Inhalt bekommt mehr Platz. Die Namen stehen dann beim Zeigen. Bleibt gespeichert.";

        /// <summary>Tipp des Knopfs zum Ausklappen.</summary>
        public string HinweisAusklappen { get; set; } = "Zeigt die Namen neben den Symbolen wieder an. Bleibt gespeichert.";

        /// <summary>Breite der offenen Leiste vor der Skalierung.</summary>
        public int BreiteOffenBasis { get; set; } = 224;

        /// <summary>Breite der eingeklappten Leiste vor der Skalierung.</summary>
        public int BreiteZuBasis { get; set; } = 60;

        // -- Zustand ----------------------------------------------------------

        /// <summary>Setzt die Breite unmittelbar, ohne Gleiten.</summary>
        public bool Eingeklappt
        {
            get { return eingeklappt; }
            set
            {
                eingeklappt = value;
                // Unlike the toggle, this jumps to the new width and raises no
                // EingeklapptGeaendert.
                zielbreite = value ? BreiteZu : BreiteOffen;
                Width = zielbreite;
                Invalidate();
            }
        }

        // -- Eintraege --------------------------------------------------------

        /// <summary>Eine Gruppenüberschrift. Bei der schmalen Breite nur noch ein Strich.</summary>
        public Seiteneintrag Gruppe(string text)
        {
            var eintrag = new Seiteneintrag { Text = text, IstGruppe = true };
            eintraege.Add(eintrag);
            Invalidate();
            return eintrag;
        }

        /// <summary>Einen Eintrag anhängen.</summary>
        /// <param name="symbol">Das Symbol am Anfang der Zeile.</param>
        /// <param name="text">Der Name des Eintrags.</param>
        /// <param name="hinweis">Sagt, was der Klick tut; kommt an den Tipp. Ohne Angabe steht dort der Name.</param>
        /// <param name="klick">Was beim Drücken geschieht.</param>
        public Seiteneintrag Eintrag(string symbol, string text, string hinweis, Action klick)
        {
            var eintrag = new Seiteneintrag
            {
                Symbol = symbol,
                Text = text,
                Hinweis = hinweis,
                Klick = klick
            };
            eintraege.Add(eintrag);
            Invalidate();
            return eintrag;
        }

        /// <summary>Alle Eintrage in ihrer Reihenfolge.</summary>
        public IReadOnlyList<Seiteneintrag> Eintraege
        {
            get { return eintraege; }
        }

        /// <summary>Die Höhe, die Kopf und alle Eintrage zusammen brauchen.</summary>
        public int NoetigeHoehe
        {
            get
            {
                int hoehe = Kopfhoehe + Rand;
                // With a picture at scale 1: header 10 + 48 + 40 + 6 = 104, plus a bottom margin
                // of 10. Two groups and six entries add 2 × 34 + 6 × 40, for 422 in all.
                foreach (Seiteneintrag eintrag in eintraege) hoehe += eintrag.IstGruppe ? Gruppenzeile : Zeile;
                return hoehe;
            }
        }

        /// <summary>Die Höhe des Kopfs: Rand, Kopfbild und die Zeile des Umschalters.</summary>
        private int Kopfhoehe { get { return Rand + Markenhoehe + Zeile + Mass(6); } }

        /// <summary>Die Höhe des Stücks mit dem runden Bild; ohne Bild null.</summary>
        private int Markenhoehe { get { return kopfbild != null ? Mass(48) : 0; } }

        /// <summary>Die Zeilenhöhe eines wählbaren Eintrags.</summary>
        private int Zeile { get { return Mass(40); } }

        /// <summary>Die Zeilenhöhe einer Gruppenüberschrift.</summary>
        private int Gruppenzeile { get { return Mass(34); } }

        /// <summary>Der Abstand am Rand.</summary>
        private int Rand { get { return Mass(10); } }

        /// <summary>Die Größe des Symbols am Anfang der Zeile.</summary>
        private int Symbolgroesse { get { return Mass(20); } }

        // -- Laufzeit ---------------------------------------------------------

        private const int Umschalter = -1;
        /// <summary>
        /// The row codes are ordered on purpose. Umschalter (−1) is the largest, so "index &gt;=
        /// Umschalter" means the toggle or a real entry. Leer, Nichts and Kopf all fall below it.
        /// </summary>
        private const int Leer = -2;
        private const int Nichts = -3;
        private const int Kopf = -4;

        private readonly List<Seiteneintrag> eintraege = new List<Seiteneintrag>();
        /// <summary>
        /// At 30 ms per tick, the 90 ms slide takes about three steps.
        /// </summary>
        private readonly Timer gleiten = new Timer { Interval = 30 };
        private readonly ToolTip tipp = new ToolTip { AutoPopDelay = 30000 };
        private readonly Timer tippverzoegerung = new Timer { Interval = 500 };
        private readonly Stopwatch uhr = new Stopwatch();

        private Image kopfbild;
        private string kopftext;
        private string kopfzusatz;
        private int ueber = Nichts;
        private Seiteneintrag aktiv;
        private int fokus = -1;
        private int zielbreite;
        private int startbreite;
        private int versatz;
        private int gezeigterTipp = Nichts;
        private bool tastaturfokus;
        private bool eingeklappt;

        /// <summary>
        /// A scale change alters every derived size. The width is recomputed, and the scroll offset
        /// is clamped again because NoetigeHoehe changes too.
        /// </summary>
        private void StufeGeaendert(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            zielbreite = eingeklappt ? BreiteZu : BreiteOffen;
            Width = zielbreite;
            Rolle(0);
            Invalidate();
        }

        /// <summary>Die Maße rechnet die Leiste selbst über <see cref="Masse"/>; die Skalierung des Fensters
        /// käme sonst noch einmal dazu.</summary>
        protected override void ScaleControl(SizeF factor, BoundsSpecified specified) { }

        public Seitenleiste()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Left;
            TabStop = true;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Navigation";
            zielbreite = BreiteOffen;
            Width = zielbreite;

            gleiten.Tick += delegate { Gleite(); };
            tippverzoegerung.Tick += delegate { tippverzoegerung.Stop(); ZeigeTipp(); };
            Tag = "hilfe";
            Lesehilfe.Geaendert += StufeGeaendert;
        }

        private int BreiteOffen { get { return Mass(BreiteOffenBasis); } }
        private int BreiteZu { get { return Mass(BreiteZuBasis); } }

        // -- Hilfsschriften ---------------------------------------------------

        private Font SchriftNormal { get { return Schrift ?? Font; } }

        private Font eigeneAktiv;
        private Font SchriftHalbfett
        {
            get
            {
                if (SchriftAktiv != null) return SchriftAktiv;
                // The derived bold font is rebuilt whenever the base font's family or size
                // changes, and the old one is disposed. A font set from outside via SchriftAktiv
                // is returned as is and never disposed here.
                if (eigeneAktiv == null || !eigeneAktiv.FontFamily.Equals(SchriftNormal.FontFamily) || eigeneAktiv.Size != SchriftNormal.Size)
                {
                    if (eigeneAktiv != null) eigeneAktiv.Dispose();
                    eigeneAktiv = new Font(SchriftNormal, FontStyle.Bold);
                }
                return eigeneAktiv;
            }
        }

        private Font eigeneGruppe;
        private Font SchriftKlein
        {
            get
            {
                if (SchriftGruppe != null) return SchriftGruppe;
                // Group headings are 85 % of the normal size: 9 pt gives 7.65 pt.
                float groesse = SchriftNormal.Size * 0.85f;
                if (eigeneGruppe == null || eigeneGruppe.Size != groesse || !eigeneGruppe.FontFamily.Equals(SchriftNormal.FontFamily))
                {
                    if (eigeneGruppe != null) eigeneGruppe.Dispose();
                    eigeneGruppe = new Font(SchriftNormal.FontFamily, groesse, FontStyle.Bold);
                }
                return eigeneGruppe;
            }
        }

        /// <summary>Nimmt alle Eintraege weg.</summary>
        public void Leeren()
        {
            eintraege.Clear();
            // Hover, focus and offset refer to row indexes, so they are reset along with the list.
            aktiv = null; ueber = Nichts; fokus = -1; versatz = 0;
            VersteckeTipp();
            Invalidate();
        }

        // -- Breite -----------------------------------------------------------

        private void Umschalten()
        {
            eingeklappt = !eingeklappt;
            zielbreite = eingeklappt ? BreiteZu : BreiteOffen;
            VersteckeTipp();
            // This animates only while the bar and its form are shown. Otherwise the width jumps
            // straight to the target.
            if (Visible && FindForm() != null && FindForm().Visible)
            {
                // The slide starts from the current width, so toggling again mid-slide turns back
                // from where the bar is.
                startbreite = Width;
                uhr.Restart();
                gleiten.Start();
            }
            else
            {
                Width = zielbreite;
            }
            // Raised right away, before the slide ends. eingeklappt already holds the new state.
            EingeklapptGeaendert?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Gleitet die Breite ein Stück auf das Ziel zu; am Ende steht sie genau auf dem Ziel.</summary>
        private void Gleite()
        {
            // The slide lasts 90 ms from the first tick, whatever the timer interval. Cubic
            // ease-out: at 45 ms the progress is 0.5 and the smoothed value is 1 − 0.5³ = 0.875.
            // Closing from 224 to 60 gives 224 + round(−164 × 0.875) = 80.
            double fortschritt = Math.Min(1, uhr.ElapsedMilliseconds / 90d);
            double glatt = 1 - Math.Pow(1 - fortschritt, 3);
            int jetzt = startbreite + (int)Math.Round((zielbreite - startbreite) * glatt);
            // Stops as soon as the rounded width reaches the target, even before 90 ms. The last
            // step always sets the exact target, so rounding never leaves a stray pixel.
            if (fortschritt >= 1 || jetzt == zielbreite)
            {
                Width = zielbreite;
                gleiten.Stop();
                return;
            }
            Width = jetzt;
        }

        // -- Zeilen -----------------------------------------------------------

        /// <summary>Die Fläche einer Zeile; der Umschalter steht im Kopf, die Einträge darunter mit dem Versatz.</summary>
        private System.Drawing.Rectangle ZeilenFlaeche(int index)
        {
            if (index == Umschalter)
                return new System.Drawing.Rectangle(Rand / 2, Rand + Markenhoehe, Width - Rand, Zeile);
            // Entries start under the header and move up by the scroll offset. Rows may lie above
            // the header and are then clipped in OnPaint.
            int oben = Kopfhoehe - versatz;
            for (int i = 0; i < index; i++)
                oben += eintraege[i].IstGruppe ? Gruppenzeile : Zeile;
            return new System.Drawing.Rectangle(Rand / 2, oben, Width - Rand, eintraege[index].IstGruppe ? Gruppenzeile : Zeile);
        }

        /// <summary>Die Zeile unter einem Punkt.</summary>
        private int IndexBei(System.Drawing.Point punkt)
        {
            if (ZeilenFlaeche(Umschalter).Contains(punkt)) return Umschalter;
            // The picture zone exists only with a picture; without one, Markenhoehe is 0 and the
            // toggle sits directly under the margin.
            if (kopfbild != null && punkt.Y >= Rand && punkt.Y < Rand + Markenhoehe) return Kopf;
            if (punkt.Y < Kopfhoehe) return Leer;
            for (int i = 0; i < eintraege.Count; i++)
                if (!eintraege[i].IstGruppe && ZeilenFlaeche(i).Contains(punkt)) return i;
            return Leer;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Farben.Flaeche);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The row layout switches at the midpoint between the open and closed widths, so
            // during a slide the names vanish halfway. At scale 1 that is (224 + 60) / 2 = 142
            // pixels.
            bool zu = Width < (BreiteOffen + BreiteZu) / 2;

            // Die Einträge rollen unter dem Kopf hindurch, darum sind sie auf die Fläche darunter beschnitten.
            Region vorher = g.Clip;
            g.SetClip(new System.Drawing.Rectangle(0, Kopfhoehe, Width, Height - Kopfhoehe));

            for (int i = 0; i < eintraege.Count; i++)
            {
                System.Drawing.Rectangle flaeche = ZeilenFlaeche(i);
                // Rows lying wholly above the list area or below the bottom are skipped.
                if (flaeche.Bottom < Kopfhoehe || flaeche.Top > Height) continue;
                if (eintraege[i].IstGruppe) ZeichneGruppe(g, eintraege[i], flaeche, zu);
                else ZeichneEintrag(g, i, flaeche, zu);
            }
            // The clip is restored before the header is drawn, so the picture and toggle are
            // painted over any scrolled rows.
            g.Clip = vorher;

            ZeichneMarke(g, zu);

            ZeichneZeile(g, Umschalter, ZeilenFlaeche(Umschalter),
                eingeklappt ? "panel_left_expand" : "panel_left_contract",
                eingeklappt ? TextAusklappen : TextEinklappen, false, zu);
            using (System.Drawing.Pen stift = new System.Drawing.Pen(Farben.Linie))
            {
                g.DrawLine(stift, Width - 1, 0, Width - 1, Height);
                // The separator sits Mass(3) above the end of the header, in the gap below the
                // toggle row.
                g.DrawLine(stift, Rand, Kopfhoehe - Mass(3), Width - Rand, Kopfhoehe - Mass(3));
            }

            // Ein stiller Zeiger am Rand, wenn nicht alle Einträge Platz haben.
            int luecke = NoetigeHoehe - Height;
            if (luecke > 0)
            {
                int bahn = Height - Kopfhoehe;
                // The thumb length is proportional to how much of the list is visible, but never
                // shorter than Mass(24). With a track of 400 and 100 pixels hidden: 400 × 400 /
                // 500 = 320.
                int laenge = Math.Max(Mass(24), bahn * bahn / (bahn + luecke));
                // Rolle keeps versatz between 0 and luecke, so the thumb runs from the top of the
                // track (versatz 0) to its bottom (versatz = luecke). The division never sees zero
                // because this block runs only when luecke > 0.
                int oben = Kopfhoehe + (bahn - laenge) * versatz / luecke;
                using (System.Drawing.SolidBrush pinsel = new System.Drawing.SolidBrush(Farben.Linie))
                    g.FillRectangle(pinsel, Width - Mass(5), oben, Mass(3), laenge);
            }
        }

        /// <summary>Das Kopfbild rund, daneben Schriftzug und Zusatz; in der schmalen Breite allein das Bild.</summary>
        private void ZeichneMarke(Graphics g, bool zu)
        {
            if (kopfbild == null) return;
            int groesse = Mass(28);
            // When open, the picture is centred on the same column as the entry symbols: Rand/2 +
            // Mass(12) + Symbolgroesse/2, matching symbolLinks in ZeichneZeile.
            int mitte = zu ? Width / 2 : Rand / 2 + Mass(12) + Symbolgroesse / 2;
            int oben = Rand + (Markenhoehe - groesse) / 2;

            System.Drawing.Drawing2D.InterpolationMode vorher = g.InterpolationMode;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(kopfbild, new System.Drawing.Rectangle(mitte - groesse / 2, oben, groesse, groesse));
            g.InterpolationMode = vorher;

            if (!zu && !string.IsNullOrEmpty(kopftext))
            {
                // This starts the caption at the same x as the entry names, so the header text
                // lines up with the list.
                int links = Rand / 2 + Mass(12) + Symbolgroesse + Mass(12);
                System.Drawing.Rectangle feld = new System.Drawing.Rectangle(links, Rand,
                    Width - links - Rand, Markenhoehe);
                TextFormatFlags flagg = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
                if (string.IsNullOrEmpty(kopfzusatz))
                {
                    TextRenderer.DrawText(g, kopftext, SchriftHalbfett, feld, Farben.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    return;
                }
                Font nachschrift = SchriftZusatz;
                int namenshoehe = TextRenderer.MeasureText(g, kopftext, SchriftHalbfett, Size.Empty, flagg).Height;
                int zusatzhoehe = TextRenderer.MeasureText(g, kopfzusatz, nachschrift, Size.Empty, flagg).Height;
                // If caption and sub-line together are taller than the picture strip, only the
                // caption is drawn, centred vertically.
                if (namenshoehe + zusatzhoehe > feld.Height)
                {
                    TextRenderer.DrawText(g, kopftext, SchriftHalbfett, feld, Farben.Text,
                        flagg | TextFormatFlags.VerticalCenter);
                    return;
                }
                int top = feld.Top + (feld.Height - namenshoehe - zusatzhoehe) / 2;
                TextRenderer.DrawText(g, kopftext, SchriftHalbfett,
                    new System.Drawing.Rectangle(feld.Left, top, feld.Width, namenshoehe), Farben.Text, flagg);
                TextRenderer.DrawText(g, kopfzusatz, nachschrift,
                    new System.Drawing.Rectangle(feld.Left, top + namenshoehe, feld.Width, zusatzhoehe),
                    Farben.TextSchwach, flagg);
            }
        }

        /// <summary>Die kleinere Schrift für den Zusatz unter dem Schriftzug.</summary>
        private Font eigeneZusatz;
        private Font SchriftZusatz
        {
            get
            {
                Font basis = SchriftKlein;
                if (eigeneZusatz == null || eigeneZusatz.Size != basis.Size || !eigeneZusatz.FontFamily.Equals(basis.FontFamily))
                {
                    if (eigeneZusatz != null) eigeneZusatz.Dispose();
                    // Same family, size and unit as the group font, but regular weight, so the
                    // sub-line reads lighter than the bold headings.
                    eigeneZusatz = new Font(basis.FontFamily, basis.Size, FontStyle.Regular, basis.Unit);
                }
                return eigeneZusatz;
            }
        }

        /// <summary>Eine Gruppenüberschrift in Großbuchstaben; in der schmalen Breite nur ein Querstrich.</summary>
        private void ZeichneGruppe(Graphics g, Seiteneintrag eintrag, System.Drawing.Rectangle flaeche, bool zu)
        {
            if (zu)
            {
                int mitte = flaeche.Top + flaeche.Height / 2;
                using (System.Drawing.Pen stift = new System.Drawing.Pen(Farben.Linie))
                    g.DrawLine(stift, flaeche.Left + Rand, mitte, flaeche.Right - Rand, mitte);
                return;
            }
            System.Drawing.Rectangle textFlaeche = new System.Drawing.Rectangle(flaeche.Left + Rand, flaeche.Top,
                flaeche.Width - 2 * Rand, flaeche.Height - Mass(4));
            TextRenderer.DrawText(g, eintrag.Text.ToUpperInvariant(), SchriftKlein, textFlaeche, Farben.TextSchwach,
                TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        private void ZeichneEintrag(Graphics g, int index, System.Drawing.Rectangle flaeche, bool zu)
        {
            Seiteneintrag eintrag = eintraege[index];
            ZeichneZeile(g, index, flaeche, eintrag.Symbol, eintrag.Text, eintrag == aktiv, zu, eintrag.Gesperrt);
        }

        /// <summary>Eine Zeile mit Hintergrund, Akzentstrich, Fokusrahmen, Symbol, Schloss und Namen.</summary>
        private void ZeichneZeile(Graphics g, int index, System.Drawing.Rectangle flaeche,
                                  string symbol, string text, bool istAktiv, bool zu, bool gesperrt = false)
        {
            // The band is inset by Mass(2) top and bottom so the highlights of neighbouring rows
            // never touch.
            System.Drawing.Rectangle band = System.Drawing.Rectangle.Inflate(flaeche, 0, -Mass(2));
            int rund = Mass(6);
            // The active row is always filled. A locked row gets no hover fill, so it does not
            // look clickable.
            if (istAktiv || (index == ueber && !gesperrt))
            {
                using (GraphicsPath weg = Abgerundet(band, rund))
                using (System.Drawing.SolidBrush pinsel = new System.Drawing.SolidBrush(istAktiv ? Farben.Auswahl : Farben.Hover))
                    g.FillPath(pinsel, weg);
            }
            if (istAktiv)
            {
                int dick = Mass(3);
                // The accent bar is inset by Mass(8) at top and bottom and is Mass(3) wide, with
                // fully rounded ends.
                using (GraphicsPath weg = Abgerundet(new System.Drawing.Rectangle(band.Left, band.Top + Mass(8),
                    dick, band.Height - Mass(16)), dick / 2))
                using (System.Drawing.SolidBrush pinsel = new System.Drawing.SolidBrush(Farben.Akzent))
                    g.FillPath(pinsel, weg);
            }
            // The focus ring appears only while the control has focus and the focus came from the
            // keyboard. A mouse press clears tastaturfokus.
            if (Focused && tastaturfokus && index == fokus)
            {
                using (GraphicsPath weg = Abgerundet(System.Drawing.Rectangle.Inflate(band, -1, -1), rund))
                using (Pen stift = new System.Drawing.Pen(Farben.Akzent, Math.Max(1, Mass(2))))
                    g.DrawPath(stift, weg);
            }

            System.Drawing.Color farbe = gesperrt
                ? GesperrteSchrift.Farbe(Farben.Flaeche, Farben.TextSchwach)
                : (istAktiv ? Farben.AkzentDunkel : Farben.Text);
            int groesse = Symbolgroesse;
            int symbolLinks = zu ? band.Left + (band.Width - groesse) / 2 : band.Left + Mass(12);
            Symbole.Zeichne(g, symbol, new System.Drawing.RectangleF(symbolLinks,
                band.Top + (band.Height - groesse) / 2f, groesse, groesse), farbe);

            // Gesperrte Einträge tragen ein Schloss: schmal am Symbol, breit am rechten Rand.
            int schloss = gesperrt ? Mass(14) : 0;
            // When closed, the lock sits over the lower right corner of the symbol: it is shifted
            // half its width past the symbol and reaches a quarter of its height below it. When
            // open, it sits 8 pixels in from the right edge, centred vertically.
            if (gesperrt)
                Symbole.Zeichne(g, "lock_closed", zu
                    ? new System.Drawing.RectangleF(symbolLinks + groesse - schloss / 2f,
                                           band.Top + (band.Height + groesse) / 2f - schloss * 0.75f, schloss, schloss)
                    : new System.Drawing.RectangleF(band.Right - Mass(8) - schloss, band.Top + (band.Height - schloss) / 2f,
                                           schloss, schloss), farbe);

            // Der Name neben dem Bild; die schmale Breite hält den Platz daneben nicht.
            if (!zu)
            {
                int links = band.Left + Mass(12) + groesse + Mass(12);
                // On a locked row the name gives up the lock's width plus a gap, so the ellipsis
                // ends before the lock.
                System.Drawing.Rectangle textFlaeche = new System.Drawing.Rectangle(links, band.Top,
                    band.Right - links - Mass(6) - (gesperrt ? schloss + Mass(6) : 0), band.Height);
                TextRenderer.DrawText(g, text, istAktiv ? SchriftHalbfett : SchriftNormal, textFlaeche, farbe,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>Ein Rechteck mit abgerundeten Ecken.</summary>
        private static GraphicsPath Abgerundet(System.Drawing.Rectangle r, int radius)
        {
            GraphicsPath weg = new GraphicsPath();
            // durchmesser is the arc diameter. It is capped by the shorter side of the rectangle so
            // opposite corners never overlap, and kept at least 1. Radius 6 on a 200×36 band gives
            // 12; the 3-pixel accent bar with radius 1 gives 2.
            int durchmesser = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
            weg.AddArc(r.Left, r.Top, durchmesser, durchmesser, 180, 90);
            weg.AddArc(r.Right - durchmesser, r.Top, durchmesser, durchmesser, 270, 90);
            weg.AddArc(r.Right - durchmesser, r.Bottom - durchmesser, durchmesser, durchmesser, 0, 90);
            weg.AddArc(r.Left, r.Bottom - durchmesser, durchmesser, durchmesser, 90, 90);
            weg.CloseFigure();
            return weg;
        }

        /// <summary>Hebt die Zeile unter der Maus hervor und zeigt nach kurzer Pause ihren Tipp.</summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int wo = IndexBei(e.Location);
            // Clickable means the toggle or an unlocked entry. The empty header area, the picture
            // and Nichts are excluded by the ordering of the codes.
            bool anklickbar = wo >= Umschalter && (wo < 0 || !eintraege[wo].Gesperrt);
            // Gesperrte Einträge und der Kopf sind nicht anklickbar, zeigen aber ihren Tipp.
            bool gesperrt = wo >= 0 && eintraege[wo].Gesperrt;
            // A row that is clickable, locked, or is the picture with a hint counts as hovered and
            // gets the tooltip delay. Anything else resets the hover to Nichts.
            bool eigene = anklickbar || gesperrt || (wo == Kopf
                && !string.IsNullOrWhiteSpace(Kopfhinweis));
            Cursor = anklickbar ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default;
            int jetzt = eigene ? wo : Nichts;
            // The delay restarts only when the hovered row changes. Moving within one row keeps
            // the running timer.
            if (jetzt != ueber)
            {
                ueber = jetzt;
                Invalidate();
                VersteckeTipp();
                tippverzoegerung.Stop();
                if (eigene) tippverzoegerung.Start();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            ueber = Nichts;
            tippverzoegerung.Stop();
            VersteckeTipp();
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            tastaturfokus = false;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            Ausfuehren(IndexBei(e.Location));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (Delta 120) scrolls one row height. Turning the wheel forward gives
            // a positive Delta and so lowers the offset.
            Rolle(-e.Delta * Zeile / 120);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Growing the bar can shrink the overflow, so the offset is clamped again and no empty
            // gap is left at the bottom.
            Rolle(0);
        }

        /// <summary>Verschiebt die Einträge, höchstens so weit, wie sie über die Leiste hinausreichen.</summary>
        private void Rolle(int um)
        {
            // The offset stays between 0 and the overflow. With NoetigeHoehe 500 and Height 400,
            // it stays between 0 and 100.
            int hoechste = Math.Max(0, NoetigeHoehe - Height);
            int neu = Math.Max(0, Math.Min(hoechste, versatz + um));
            if (neu != versatz) { versatz = neu; Invalidate(); }
        }

        /// <summary>Führt die Zeile aus: der Umschalter klappt, ein Eintrag ruft seinen Klick, ein gesperrter zeigt seinen Tipp.</summary>
        private void Ausfuehren(int index)
        {
            VersteckeTipp();
            if (index == Umschalter)
            {
                Umschalten();
                return;
            }
            // The bounds check also covers keyboard or stale indexes. Group headings never run
            // anything.
            if (index >= 0 && index < eintraege.Count && !eintraege[index].IstGruppe)
            {
                if (eintraege[index].Gesperrt)
                {
                    // A click on a locked entry shows its reason at once instead of after the
                    // hover delay.
                    ueber = index;
                    ZeigeTipp();
                    return;
                }
                eintraege[index].Klick?.Invoke();
            }
        }

        // -- Tastatur ---------------------------------------------------------

        protected override bool IsInputKey(Keys keyData)
        {
            // These keys are claimed as input so they reach OnKeyDown instead of moving focus to
            // another control.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.End: case Keys.Home: case Keys.Up: case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            tastaturfokus = true;
            // Focus never rests below the toggle, which is the first stop in the keyboard order.
            if (fokus < Umschalter) fokus = Umschalter;
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>Die Tastenabfolge durch den Umschalter und die wählbaren Einträge.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            tastaturfokus = true;
            // Keyboard order is the toggle first, then every entry that is not a group heading.
            // Locked entries are included so their reason can be shown.
            List<int> zeilen = new List<int> { Umschalter };
            zeilen.AddRange(Enumerable.Range(0, eintraege.Count).Where(i => !eintraege[i].IstGruppe));
            // If the focused row is not in the list, IndexOf returns −1 and this falls back to
            // position 0, which is the toggle.
            int stelle = Math.Max(0, zeilen.IndexOf(fokus));
            switch (e.KeyCode)
            {
                case Keys.Down: stelle = Math.Min(zeilen.Count - 1, stelle + 1); break;
                case Keys.Up: stelle = Math.Max(0, stelle - 1); break;
                case Keys.Home: stelle = 0; break;
                case Keys.End: stelle = zeilen.Count - 1; break;
                case Keys.Return: case Keys.Space:
                    Ausfuehren(fokus);
                    e.Handled = true; return;
                default: return;
            }
            fokus = zeilen[stelle];
            e.Handled = true;
            if (fokus >= 0)
            {
                // Die gewählte Zeile wird ganz in den sichtbaren Bereich gerollt.
                System.Drawing.Rectangle zeile = ZeilenFlaeche(fokus);
                // Rolle clamps, so a row near either end scrolls only as far as the list allows.
                if (zeile.Top < Kopfhoehe) Rolle(zeile.Top - Kopfhoehe);
                else if (zeile.Bottom > Height) Rolle(zeile.Bottom - Height);
            }
            Invalidate();
        }

        /// <summary>Zeigt den Tipp der Zeile unter der Maus rechts neben der Leiste.</summary>
        private void ZeigeTipp()
        {
            // A tip is shown only for the toggle, an entry or the picture, while this form is
            // active and the cursor is still over the bar. It appears to the right of the bar.
            if ((ueber < Umschalter && ueber != Kopf)
                || IsDisposed || Form.ActiveForm != FindForm() || !ClientRectangle.Contains(PointToClient(System.Windows.Forms.Cursor.Position))) return;

            string name, klein;
            if (ueber == Kopf)
            {
                name = kopftext ?? string.Empty;
                klein = Kopfhinweis;
                tipp.ToolTipTitle = name;
                tipp.Show(klein, this, Width + Mass(4), Rand, 30000);
                gezeigterTipp = ueber;
                return;
            }
            if (ueber == Umschalter)
            {
                name = eingeklappt ? TextAusklappen : TextEinklappen;
                klein = eingeklappt ? HinweisAusklappen : HinweisEinklappen;
            }
            else
            {
                name = eintraege[ueber].Text + (eintraege[ueber].Gesperrt ? " (gesperrt)" : string.Empty);
                klein = HinweisFuer(eintraege[ueber]);
            }
            System.Drawing.Rectangle flaeche = ZeilenFlaeche(ueber);
            tipp.ToolTipTitle = name;
            tipp.Show(klein, this, Width + Mass(4), flaeche.Top, 30000);
            gezeigterTipp = ueber;
        }

        private void VersteckeTipp()
        {
            // Hide is called only when a tip is actually shown.
            if (gezeigterTipp != Nichts)
            {
                tipp.Hide(this);
                gezeigterTipp = Nichts;
            }
        }

        /// <summary>Der Tipp eines Eintrags: sein Hinweis oder, ohne Hinweis, sein Name; bei gesperrten Einträgen
        /// steht der Sperrgrund voran.</summary>
        public string HinweisFuer(Seiteneintrag eintrag)
        {
            if (eintrag == null) return null;
            string hinweis = string.IsNullOrWhiteSpace(eintrag.Hinweis) ? eintrag.Text : eintrag.Hinweis;
            if (!eintrag.Gesperrt) return hinweis;
            // A blank line separates the reason from the normal hint.
            return eintrag.Sperrgrund.Trim() + "\n\n" + hinweis;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is removed here so the event keeps no reference to this control.
                // StufeGeaendert also checks IsDisposed.
                Lesehilfe.Geaendert -= StufeGeaendert;
                if (eigeneAktiv != null) eigeneAktiv.Dispose();
                if (eigeneGruppe != null) eigeneGruppe.Dispose();
                if (eigeneZusatz != null) eigeneZusatz.Dispose();
                gleiten.Dispose();
                tippverzoegerung.Dispose();
                tipp.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
