/*
 * Shows a modal Windows Forms message dialog in place of MessageBox. The static Zeige overloads
 * turn MessageBox-style arguments into a Meldungsart and a list of Meldungsknopf entries. When
 * called from a thread that does not own the UI, they marshal onto a UI thread, then build a
 * Meldung and show it centred on its owner or on the screen. The constructor builds a header with
 * a coloured symbol and a wrapped title, a scrolling body holding a Textflaeche, and a footer of
 * buttons. Sizes pass through S or Lesehilfe.Skaliere, and colours through F or Z for the dark
 * scheme. The anpassen delegate fits the body height to the screen, and it runs both at
 * construction and at load.
 */
using System;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PribeNex
{

    /// <summary>
    /// Zeigt eine Meldung in einem Fenster.
    /// </summary>
    public sealed class Meldung : Form
    {

        /// <summary>
        /// Picks the accent colour through Farbe and the header symbol through Zeichen.
        /// </summary>
        readonly Meldungsart art;
        /// <summary>
        /// Auto-scrolling panel that holds the Textflaeche; anpassen sets its height.
        /// </summary>
        readonly Panel rolle;
        /// <summary>
        /// Layout step built in the constructor, which captures local sizes, and stored so OnLoad
        /// can run it again.
        /// </summary>
        readonly Action anpassen;

        /// <summary>
        /// Optionaler Filter, der auf Text und Titel jeder Meldung angewendet wird.
        /// </summary>
        public static Func<string, string> Textfilter;

        /// <summary>
        /// Static and shared by every dialog; Standardknoepfe reads the button captions from it, so
        /// replacing it affects all later dialogs.
        /// </summary>
        public static Meldungstexte Texte = new Meldungstexte();

        /// <summary>
        /// Reads the static delegate into a local once, so the null check and the call use the same
        /// delegate. Null or empty text passes through unchanged, and any exception from the filter
        /// returns the unfiltered text.
        /// </summary>
        static string Gefiltert(string text)
        {
            Func<string, string> filter = Textfilter;
            if (filter == null || string.IsNullOrEmpty(text))
                return text;
            try
            {
                return filter(text);
            }
            catch
            {
                return text;
            }
        }

        Meldung(string text, string titel, Meldungsart art, IList<Meldungsknopf> knoepfe, int vorgabe)
        {
            this.art = art;
            // Filtering comes first, so the header, the body and the Ctrl+C copy all use the
            // filtered strings.
            text = Gefiltert(text);
            titel = Gefiltert(titel);
            // A null body becomes empty, so Absaetze and the clipboard text never see null.
            string rohtext = text ?? string.Empty;
            titel = string.IsNullOrWhiteSpace(titel) ? Anwendungsname() : titel;
            Text = titel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            // Automatic scaling is off because every size here is already scaled by S and
            // Lesehilfe.Skaliere.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", Lesehilfe.Skaliere(9.75f));
            LesehilfeFenster.SelbstSkaliert(this);
            BackColor = F(Color.White);
            ForeColor = F(Color.FromArgb(27, 31, 35));

            // Uses the working area of the screen under the mouse. The width is 600 for Erklaerung
            // and 470 otherwise, capped at the area width minus S(40). At factor 1 and 96 DPI on
            // an area 500 wide, an Erklaerung is 460 wide.
            Rectangle arbeitsflaeche = Screen.FromPoint(Cursor.Position).WorkingArea;
            int breite = Math.Min(S(art == Meldungsart.Erklaerung ? 600 : 470), arbeitsflaeche.Width - S(40));

            FlowLayoutPanel fuss = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(S(16), S(12), S(16), S(12)),
                BackColor = F(Color.FromArgb(247, 248, 250)),
                WrapContents = false
            };
            // Draws a one-pixel separator along the top of the footer; Z darkens it whenever the
            // scheme is dark.
            fuss.Paint += (s, e) =>
            {
                using (Pen linie = new Pen(Z(Color.FromArgb(226, 230, 235))))
                    e.Graphics.DrawLine(linie, 0, 0, fuss.Width, 0);
            };
            // Buttons are built before any other layout, because their sizes decide the footer
            // height and the minimum dialog width.
            BaueKnoepfe(fuss, knoepfe, vorgabe);
            List<Control> knopfliste = fuss.Controls.Cast<Control>().ToList();
            // Max throws on an empty list; Zeige always passes at least one button. The footer is
            // at least S(60) high, or the tallest button plus S(26).
            fuss.Height = Math.Max(S(60), knopfliste.Max(k => k.Height) + S(26));
            // Widens the dialog so all buttons fit in one unwrapped row. Three buttons of 110 with
            // margin 8 need 354, plus padding 32, which makes 386; that stays below 470, so the
            // width is unchanged.
            breite = Math.Max(breite, knopfliste.Sum(k => k.Width + k.Margin.Horizontal) + fuss.Padding.Horizontal);

            Panel kopf = new Panel { Dock = DockStyle.Top, BackColor = F(Color.White) };
            kopf.Paint += (s, e) => ZeichneKopf(e.Graphics);
            Font titelschrift = new Font("Segoe UI Semibold", Lesehilfe.Skaliere(12f), FontStyle.Bold);
            // Leaves S(72) on the left for the symbol circle and S(16) on the right.
            int titelbreite = breite - S(88);
            // Measures the wrapped title with the same flags used elsewhere; the title is at least
            // S(40) high.
            int titelhoehe = Math.Max(S(40),
                TextRenderer.MeasureText(titel, titelschrift, new Size(titelbreite, 0), Umbruch).Height + S(4));
            Label titelzeile = new Label
            {
                Text = titel,
                Font = titelschrift,
                AutoSize = false,
                UseMnemonic = false,
                Location = new Point(S(72), S(12)),
                Size = new Size(titelbreite, titelhoehe),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            kopf.Controls.Add(titelzeile);
            // The header is at least S(64) high and grows with a multi-line title.
            kopf.Height = Math.Max(S(64), S(12) + titelhoehe + S(12));

            // The body starts S(8) below the header.
            int oben = kopf.Height + S(8);
            int rollenBreite = breite - S(88);
            // Non-client height, the title bar plus borders, found by converting an empty client
            // size to a window size.
            int rahmen = SizeFromClientSize(Size.Empty).Height;
            // Largest body height that keeps the whole window inside the working area, and never
            // below S(120). With an area 1040 high, frame 39, body top 72 and footer 60, the cap
            // is 1040-24-39-72-18-60 = 827.
            int hoechstens = Math.Max(S(120), arbeitsflaeche.Height - S(24) - rahmen - oben - S(18) - fuss.Height);
            Textflaeche inhalt = new Textflaeche(Absaetze(rohtext), rollenBreite - S(16), Font, this);
            // If the text is taller than the cap, a scrollbar will appear, so the text is
            // re-wrapped narrower by the scrollbar width; that can make it taller still.
            if (inhalt.Height > hoechstens)
                inhalt.Breite(rollenBreite - SystemInformation.VerticalScrollBarWidth - S(4));
            // Not docked; it sits at a fixed position below the header and right of the symbol
            // column.
            rolle = new Panel
            {
                Location = new Point(S(72), oben),
                Width = rollenBreite,
                AutoScroll = true,
                BackColor = F(Color.White)
            };
            rolle.Controls.Add(inhalt);
            Controls.Add(rolle);
            Controls.Add(fuss);
            Controls.Add(kopf);

            anpassen = () =>
            {
                // Starts again from the full width, so an earlier narrowing for the scrollbar is
                // undone when the content now fits.
                inhalt.Breite(rollenBreite - S(16));
                if (inhalt.Height > hoechstens)
                    inhalt.Breite(rollenBreite - SystemInformation.VerticalScrollBarWidth - S(4));
                // Body height is the content height clamped to between S(24) and the cap. Content
                // 300 high gives a client height of 72+300+18+60 = 450.
                int rollenHoehe = Math.Max(S(24), Math.Min(inhalt.Height, hoechstens));
                int hoehe = oben + rollenHoehe + S(18) + fuss.Height;
                // Sizes are written only when they change, so calling anpassen again costs no
                // relayout.
                if (rolle.Height != rollenHoehe || ClientSize.Height != hoehe)
                {
                    rolle.Height = rollenHoehe;
                    ClientSize = new Size(breite, hoehe);
                }
            };
            anpassen();

            // KeyPreview lets Ctrl+C reach the form even while a button has focus. It copies the
            // title, a blank line and the body; ExternalException is thrown when the clipboard
            // cannot be opened, and it is ignored.
            KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    try
                    {
                        Clipboard.SetText(titel + Environment.NewLine + Environment.NewLine + rohtext);
                    }
                    catch (ExternalException) { }
                }
            };

            // With no active scheme but a dark setting, the title bar is switched only once the
            // window handle exists.
            if (Farbschema.Aktiv)
                Farbschema.Anmelden(this);
            else if (Farbschema.IstDunkel)
                HandleCreated += (s, e) => Farbschema.Titelleiste(this, true);

            // Moves focus to the default button once the dialog is visible, so Enter and Space act
            // on it.
            Shown += (s, e) =>
            {
                Control knopf = AcceptButton as Control;
                if (knopf != null)
                    knopf.Focus();
            };
        }

        /// <summary>
        /// Runs the layout again as the window loads; because anpassen skips unchanged sizes, this
        /// only matters when a value differs from the first pass.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            anpassen();
        }

        #region Aufrufe nach dem Muster von System.Windows.Forms.MessageBox

        /// <summary>
        /// The overloads below mirror MessageBox.Show. Each fills in no owner, OK, no icon or the
        /// first button as needed, and forwards to the six-argument form.
        /// </summary>
        public static DialogResult Zeige(string text)
        {
            return Zeige(null, text, null, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(string text, string titel)
        {
            return Zeige(null, text, titel, MessageBoxButtons.OK, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(string text, string titel, MessageBoxButtons knoepfe)
        {
            return Zeige(null, text, titel, knoepfe, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(string text, string titel, MessageBoxButtons knoepfe,
            MessageBoxIcon symbol)
        {
            return Zeige(null, text, titel, knoepfe, symbol, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(string text, string titel, MessageBoxButtons knoepfe,
            MessageBoxIcon symbol, MessageBoxDefaultButton vorgabe)
        {
            return Zeige(null, text, titel, knoepfe, symbol, vorgabe);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text)
        {
            return Zeige(besitzer, text, null, MessageBoxButtons.OK, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel)
        {
            return Zeige(besitzer, text, titel, MessageBoxButtons.OK, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
            MessageBoxButtons knoepfe)
        {
            return Zeige(besitzer, text, titel, knoepfe, MessageBoxIcon.None,
                MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
            MessageBoxButtons knoepfe, MessageBoxIcon symbol)
        {
            return Zeige(besitzer, text, titel, knoepfe, symbol, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
            MessageBoxButtons knoepfe, MessageBoxIcon symbol, MessageBoxDefaultButton vorgabe)
        {
            // Derives the dialog kind from the icon and the buttons before building the button
            // list.
            return Zeige(besitzer, text, titel, ArtVon(symbol, knoepfe), knoepfe, vorgabe);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
            Meldungsart art, MessageBoxButtons knoepfe = MessageBoxButtons.OK,
            MessageBoxDefaultButton vorgabe = MessageBoxDefaultButton.Button1)
        {
            List<Meldungsknopf> standard = Standardknoepfe(knoepfe, art);
            // Maps Button2 to index 1, Button3 to index 2 and anything else to 0; BaueKnoepfe
            // later clamps the index to the buttons that exist.
            int voreingestellt = vorgabe == MessageBoxDefaultButton.Button3 ? 2 :
                vorgabe == MessageBoxDefaultButton.Button2 ? 1 : 0;
            return Zeige(besitzer, text, titel, art, standard, voreingestellt);
        }

        public static DialogResult Zeige(IWin32Window besitzer, string text, string titel,
            Meldungsart art, IList<Meldungsknopf> knoepfe, int vorgabe = 0)
        {
            // A null or empty list becomes a single OK or Close button, which the constructor
            // requires.
            if (knoepfe == null || knoepfe.Count == 0)
                knoepfe = Standardknoepfe(MessageBoxButtons.OK, art);

            // Aus einem Nebenfaden wird die Meldung auf dem Faden des Besitzers bzw. eines offenen Fensters gezeigt.
            Control auftrag = besitzer as Control;
            // Without a control owner, the first open form with a live handle decides whether the
            // call must be marshalled.
            if (auftrag == null)
                auftrag = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
            // Invoke runs Zeige again on that form's thread and blocks the caller until the dialog
            // closes. If no form exists, the dialog is shown on the calling thread.
            if (auftrag != null && auftrag.IsHandleCreated && auftrag.InvokeRequired)
            {
                IList<Meldungsknopf> fuerFaden = knoepfe;
                return (DialogResult)auftrag.Invoke(new Func<DialogResult>(() => Zeige(besitzer, text, titel, art, fuerFaden, vorgabe)));
            }

            // ShowDialog does not dispose the form, so the using block releases it after the
            // result is read.
            using (Meldung fenster = new Meldung(text, titel, art, knoepfe, vorgabe))
            {
                IWin32Window auf = besitzer ?? Form.ActiveForm;
                Form formular = auf as Form ?? (auf as Control)?.FindForm();
                // Centres on the owner, or else on the active form, only if it is visible and not
                // minimised. Otherwise the dialog centres on the screen and is TopMost, so other
                // windows cannot hide it.
                if (formular != null && formular.Visible && formular.WindowState != FormWindowState.Minimized)
                {
                    fenster.StartPosition = FormStartPosition.CenterParent;
                    return fenster.ShowDialog(auf);
                }
                fenster.StartPosition = FormStartPosition.CenterScreen;
                fenster.TopMost = true;
                return fenster.ShowDialog();
            }
        }

        /// <summary>
        /// True only for Yes. The YesNo list has no Cancel button, so No becomes the Escape button,
        /// and closing the window also yields false.
        /// </summary>
        public static bool Frage(string text, string titel = null, IWin32Window besitzer = null)
        {
            return Zeige(besitzer, text, titel, Meldungsart.Frage, MessageBoxButtons.YesNo,
                MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }

        /// <summary>
        /// Erklaerung makes the dialog 600 wide instead of 470 and labels the single button with
        /// Texte.Schliessen.
        /// </summary>
        public static void Erklaerung(string text, string titel, IWin32Window besitzer = null)
        {
            Zeige(besitzer, text, titel, Meldungsart.Erklaerung, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1);
        }

        static Meldungsart ArtVon(MessageBoxIcon symbol, MessageBoxButtons knoepfe)
        {
            // Error and Stop share the value of Hand, Warning that of Exclamation, and Information
            // that of Asterisk, so these cases cover them too. With no icon, OK-only dialogs
            // become Hinweis and all others Frage.
            switch (symbol)
            {
                case MessageBoxIcon.Hand: return Meldungsart.Fehler;
                case MessageBoxIcon.Exclamation: return Meldungsart.Warnung;
                case MessageBoxIcon.Question: return Meldungsart.Frage;
                case MessageBoxIcon.Asterisk: return Meldungsart.Hinweis;
                default: return knoepfe == MessageBoxButtons.OK ? Meldungsart.Hinweis : Meldungsart.Frage;
            }
        }

        #endregion

        #region Titel

        /// <summary>
        /// Der Name der Anwendung, der als Titel dient, wenn kein Titel angegeben ist.
        /// </summary>
        static string Anwendungsname()
        {
            // If ProductName throws, the title is left empty rather than failing the dialog.
            try
            {
                return Application.ProductName;
            }
            catch (Exception) { return string.Empty; }
        }

        #endregion

        #region Knöpfe

        static List<Meldungsknopf> Standardknoepfe(MessageBoxButtons knoepfe, Meldungsart art)
        {
            // Buttons are listed in MessageBox order, so the default-button index means the same
            // as in MessageBox. Any other value, such as CancelTryContinue, falls to a single OK
            // button.
            List<Meldungsknopf> liste = new List<Meldungsknopf>();
            switch (knoepfe)
            {
                case MessageBoxButtons.YesNo:
                    liste.Add(new Meldungsknopf(Texte.Ja, DialogResult.Yes, "checkmark"));
                    liste.Add(new Meldungsknopf(Texte.Nein, DialogResult.No, "dismiss"));
                    break;
                case MessageBoxButtons.YesNoCancel:
                    liste.Add(new Meldungsknopf(Texte.Ja, DialogResult.Yes, "checkmark"));
                    liste.Add(new Meldungsknopf(Texte.Nein, DialogResult.No, "dismiss"));
                    liste.Add(new Meldungsknopf(Texte.Abbrechen, DialogResult.Cancel, null));
                    break;
                case MessageBoxButtons.OKCancel:
                    liste.Add(new Meldungsknopf(Texte.Ok, DialogResult.OK, "checkmark"));
                    liste.Add(new Meldungsknopf(Texte.Abbrechen, DialogResult.Cancel, "dismiss"));
                    break;
                case MessageBoxButtons.RetryCancel:
                    liste.Add(new Meldungsknopf(Texte.Wiederholen, DialogResult.Retry, "arrow_clockwise"));
                    liste.Add(new Meldungsknopf(Texte.Abbrechen, DialogResult.Cancel, "dismiss"));
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    liste.Add(new Meldungsknopf(Texte.Beenden, DialogResult.Abort, "dismiss"));
                    liste.Add(new Meldungsknopf(Texte.Wiederholen, DialogResult.Retry, "arrow_clockwise"));
                    liste.Add(new Meldungsknopf(Texte.Ignorieren, DialogResult.Ignore, null));
                    break;
                default:
                    liste.Add(new Meldungsknopf(art == Meldungsart.Erklaerung ? Texte.Schliessen : Texte.Ok,
                        DialogResult.OK, "checkmark"));
                    break;
            }
            return liste;
        }

        void BaueKnoepfe(FlowLayoutPanel fuss, IList<Meldungsknopf> liste, int vorgabe)
        {
            // Clamps the default index into range: 5 with two buttons becomes 1, and -3 becomes 0.
            int voreingestellt = Math.Max(0, Math.Min(vorgabe, liste.Count - 1));
            // Dark button colours are passed only when no colour scheme is active but the system
            // is dark; otherwise null.
            Knopffarben umgestellt = !Farbschema.Aktiv && Farbschema.IstDunkel
                ? Farbschema.DunkleKnopffarben()
                : null;
            List<Button> erzeugt = new List<Button>();
            for (int i = 0; i < liste.Count; i++)
            {
                Button knopf = new Button
                {
                    Text = liste[i].Text,
                    DialogResult = liste[i].Ergebnis,
                    Height = Math.Max(S(34), Font.Height + S(14)),
                    Margin = new Padding(S(8), 0, 0, 0),
                    Font = Font
                };
                // An empty symbol name becomes null; the default button gets the emphasised style.
                Knopfstil.Anwenden(knopf, string.IsNullOrEmpty(liste[i].Symbol) ? null : liste[i].Symbol,
                    i == voreingestellt ? Knopfart.Betont : Knopfart.Mit, umgestellt);
                // Each button is at least S(110) wide and grows to fit its text and symbol.
                knopf.Width = Math.Max(S(110), Knopfstil.NoetigeBreite(knopf));
                erzeugt.Add(knopf);
            }

            // Bei FlowDirection.RightToLeft in umgekehrter Reihenfolge einfügen, damit die Knöpfe von links nach rechts erscheinen.
            for (int i = erzeugt.Count - 1; i >= 0; i--)
                fuss.Controls.Add(erzeugt[i]);

            // Enter triggers the default button.
            AcceptButton = erzeugt[voreingestellt];
            // Escape maps to Cancel if present, else No, else the only button. AbortRetryIgnore
            // has none of these, so Escape does not close that dialog.
            Button abbruch = erzeugt.FirstOrDefault(k => k.DialogResult == DialogResult.Cancel)
                             ?? erzeugt.FirstOrDefault(k => k.DialogResult == DialogResult.No)
                             ?? (erzeugt.Count == 1 ? erzeugt[0] : null);
            if (abbruch != null)
                CancelButton = abbruch;
        }

        #endregion

        /// <summary>
        /// Converts a light colour for the dark scheme only when no scheme is active; otherwise the
        /// colour is returned unchanged.
        /// </summary>
        static Color F(Color hell)
        {
            if (Farbschema.Aktiv || !Farbschema.IstDunkel) return hell;
            return Farbschema.Dunkelfarbe(hell);
        }

        /// <summary>
        /// Converts whenever the scheme is dark, whether active or not; it serves colours painted
        /// by hand.
        /// </summary>
        static Color Z(Color hell)
        {
            if (!Farbschema.IstDunkel) return hell;
            return Farbschema.Dunkelfarbe(hell);
        }

        /// <summary>
        /// Skaliert einen Wert mit dem Faktor der Lesehilfe und der Bildschirmauflösung des Systems.
        /// </summary>
        static int S(int punkte)
        {
            // Multiplies points by the reading-aid factor and the display scale. At factor 1.25
            // and 144 DPI (scale 1.5), S(16) = round(30) = 30.
            return (int)Math.Round(punkte * Lesehilfe.Faktor * Anzeige.Value);
        }

        /// <summary>
        /// Computed once, from the screen device context's vertical DPI relative to 96. It never
        /// drops below 1 and falls back to 1 on any error.
        /// </summary>
        static readonly Lazy<float> Anzeige = new Lazy<float>(delegate
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(1f, g.DpiY / 96f);
            }
            catch (Exception) { return 1f; }
        });

        Color Farbe
        {
            get
            {
                // Hinweis and Erklaerung fall to the default blue, the same as Frage.
                switch (art)
                {
                    case Meldungsart.Frage: return Z(Color.FromArgb(0, 103, 192));
                    case Meldungsart.Warnung: return Z(Color.FromArgb(202, 94, 16));
                    case Meldungsart.Fehler: return Z(Color.FromArgb(196, 43, 28));
                    default: return Z(Color.FromArgb(0, 103, 192));
                }
            }
        }

        string Zeichen
        {
            get
            {
                switch (art)
                {
                    case Meldungsart.Frage: return "?";
                    case Meldungsart.Erklaerung: return "?";
                    case Meldungsart.Fehler: return "×";
                    case Meldungsart.Warnung: return "!";
                    default: return "i";
                }
            }
        }

        void ZeichneKopf(Graphics g)
        {
            // The left stripe is 4 pixels wide and unscaled, and spans the full form height.
            Color farbe = Farbe;
            using (SolidBrush streifen = new SolidBrush(farbe))
                g.FillRectangle(streifen, 0, 0, 4, Height);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle kreis = new Rectangle(S(24), S(16), S(34), S(34));
            // The circle fill is the accent colour at alpha 60 in the dark scheme and 36 in light;
            // the symbol is drawn 1 pixel higher to centre it optically.
            using (SolidBrush grund = new SolidBrush(Color.FromArgb(Farbschema.IstDunkel ? 60 : 36, farbe)))
            using (Pen umriss = new Pen(farbe, 1.6f))
            using (SolidBrush buchstabe = new SolidBrush(farbe))
            using (Font fett = new Font("Segoe UI Semibold", Lesehilfe.Skaliere(13f), FontStyle.Bold))
            using (StringFormat mitte = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                g.FillEllipse(grund, kreis);
                g.DrawEllipse(umriss, kreis);
                g.DrawString(Zeichen, fett, buchstabe,new RectangleF(kreis.X, kreis.Y - 1, kreis.Width, kreis.Height), mitte);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Paints the same stripe on the form itself, so it continues below the header panel
            // beside the body.
            using (SolidBrush streifen = new SolidBrush(Farbe))
                e.Graphics.FillRectangle(streifen, 0, 0, 4, Height);
        }

        #region Text auf der Betrachtungsfläche

        /// <summary>
        /// Matches a leading heading: an uppercase letter or digit, then at least two more
        /// uppercase letters, digits, spaces or listed punctuation, taken lazily up to the first
        /// ':' or '.', then whitespace. For "HINWEIS: Datei fehlt." the heading is "HINWEIS:" and
        /// the rest is "Datei fehlt."; Singleline lets the rest span lines.
        /// </summary>
        static readonly Regex Anfang = new Regex(
            @"^(?<kopf>[A-ZÄÖÜ0-9][A-ZÄÖÜß0-9 ,\-""„“'/()]{2,}?[:.])\s+(?<rest>.*)$",
            RegexOptions.Singleline);

        sealed class Absatz
        {
            /// <summary>
            /// Null when the paragraph has no heading.
            /// </summary>
            public string Kopf;
            public string Text;
        }

        /// <summary>
        /// Zerlegt den Text in Absätze; ein Absatz, der mit einer Überschrift in Großbuchstaben beginnt, erhält diese als Kopf.
        /// </summary>
        static List<Absatz> Absaetze(string text)
        {
            List<Absatz> liste = new List<Absatz>();
            // Normalises CRLF and splits on blank lines. In "A\n\n\nB" the second block is "\nB",
            // which the Trim turns into "B". Empty text gives an empty list.
            foreach (string block in text.Replace("\r\n", "\n").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string rumpf = block.Trim('\n');
                string kopf = null;
                Match suche = Anfang.Match(rumpf);
                if (suche.Success && !Regex.IsMatch(suche.Groups["kopf"].Value, "[a-zäöü]"))
                {
                    // Stores the heading without its final ':' or '.' and without surrounding
                    // spaces.
                    kopf = suche.Groups["kopf"].Value.TrimEnd(':', '.').Trim();
                    rumpf = suche.Groups["rest"].Value;
                }
                liste.Add(new Absatz { Kopf = kopf, Text = rumpf });
            }
            return liste;
        }

        /// <summary>
        /// Die Betrachtungsfläche
        /// </summary>
        sealed class Textflaeche : Control
        {
            readonly List<Absatz> absaetze;
            readonly Font schrift;
            /// <summary>
            /// Heading font at 90 percent of the body size; this control owns it and disposes it.
            /// The body font belongs to the form.
            /// </summary>
            readonly Font zwischen;
            readonly Meldung meldung;


            public Textflaeche(List<Absatz> absaetze, int breite, Font schrift, Meldung meldung)
            {
                this.absaetze = absaetze;
                this.schrift = schrift;
                this.meldung = meldung;
                zwischen = new Font("Segoe UI Semibold", schrift.Size * 0.9f, FontStyle.Bold);
                // Double-buffered user painting, redrawn on every resize so a change of width
                // re-wraps the text.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = F(Color.White);
                // Measures right away, so Height is known before the dialog is laid out.
                Breite(breite);
            }

            public void Breite(int breite)
            {
                // Width must be set first, because Messe wraps at the current Width.
                Width = breite;
                Height = Messe(null);
            }

            /// <summary>
            /// Measures when g is null and draws otherwise, so the reported height always matches
            /// what is painted. Two paragraphs of 20 and 40 high, the second with a 17-high
            /// heading, give 20+10+17+1+40+4 = 92.
            /// </summary>
            int Messe(Graphics g)
            {
                int y = 0;
                Color normal = Z(Color.FromArgb(27, 31, 35));
                for (int i = 0; i < absaetze.Count; i++)
                {
                    Absatz absatz = absaetze[i];
                    if (i > 0)
                        y += S(10);
                    if (!string.IsNullOrEmpty(absatz.Kopf))
                    {
                        Size groesse = TextRenderer.MeasureText(absatz.Kopf, zwischen,
                            new Size(Width, 0), Umbruch);
                        if (g != null)
                            TextRenderer.DrawText(g, absatz.Kopf, zwischen, new Rectangle(0, y, Width, groesse.Height), meldung.Farbe, Umbruch);
                        y += groesse.Height + 1;
                    }
                    if (!string.IsNullOrEmpty(absatz.Text))
                    {
                        Size groesse = TextRenderer.MeasureText(absatz.Text, schrift,
                            new Size(Width, 0), Umbruch);
                        if (g != null)
                            TextRenderer.DrawText(g, absatz.Text, schrift, new Rectangle(0, y, Width, groesse.Height), normal, Umbruch);
                        y += groesse.Height;
                    }
                }
                return y + 4;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Clears first, because AllPaintingInWmPaint skips the separate background erase.
                e.Graphics.Clear(BackColor);
                Messe(e.Graphics);
            }

            protected override void Dispose(bool disposing)
            {
                // Disposes only the heading font it created, not the shared body font.
                if (disposing) zwischen.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Shared by measuring and drawing so the two agree. NoPrefix shows '&amp;' literally, and
        /// WordBreak wraps at word boundaries.
        /// </summary>
        const TextFormatFlags Umbruch = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

        #endregion
    }
}
